namespace midafen.Droid
{
    /// <summary>
    /// Stands for the generated Android resource ids; Resources/mipmap/ic_launcher.png is the icon.
    /// </summary>
    public class Resource
    {
        public class Mipmap
        {
            public const int ic_launcher = 0x7f0c0000;
        }
    }
}
