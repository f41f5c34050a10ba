using System.Drawing;
using System.Resources;

namespace PriroZa.Properties
{
    /// <summary>
    /// Reads the resources of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceMan = new ResourceManager("PriroZa.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// 托盘图标
        /// </summary>
        internal static Icon logo
        {
            get { return (Icon)resourceMan.GetObject("logo"); }
        }
    }
}
