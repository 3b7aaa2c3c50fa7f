namespace midafen
{
    /// <summary>
    /// Screen size after a rotation.
    /// </summary>
    public class Dimension
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
