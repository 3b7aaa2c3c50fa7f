/*
 * Versioned list of Node items that make up the settings tree.
 */
using System.Collections.Generic;

namespace midafen.Models
{
    public class Settingsnodes
    {
        public int version { get; set; }
        public IList<Node> settingsnodes { get; set; }
    }
}
