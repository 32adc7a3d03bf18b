/*
 * Plain data holder describing one tile, with no behaviour of its own. It stores most settings as
 * strings, even index, size and appInNewWindow. The Object-typed members accept any value, so
 * their shape is set wherever the tile is built or read.
 */
using System;

namespace DorriLor.Core.Library.Classes  
{
    public class TileBuildClass
    {
        public string uniqueId { get; set; }
        public string name { get; set; }

        public string index { get; set; }

        public string size { get; set; }

        public string color { get; set; }

        public string additionalClass { get; set; }

        public string tileImage { get; set; }

        public Object[] cssSrc { get; set; }

        public Object[] scriptSrc { get; set; }

        public string initFunc { get; set; }

        public Object initParams { get; set; }

        public Object slidesFrom { get; set; }
        public string appTitle { get; set; }
        public string appUrl { get; set; }
        /// <summary>
        /// A string rather than a bool, so any text can be stored here.
        /// </summary>
        public string appInNewWindow { get; set; }
        public string iconStyle { get; set; }
        public string iconAdditionalClass { get; set; }

        public string iconSrc { get; set; }

        public string appIcon { get; set; }

        public string label { get; set; }

        public string counter { get; set; }

        public string subContent { get; set; }

        public string subContentColor { get; set; }

        public Object slides { get; set; }
    }
}
