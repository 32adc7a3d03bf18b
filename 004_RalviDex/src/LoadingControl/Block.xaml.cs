using System.Windows;
using System.Windows.Controls;

namespace RalviDex.LoadingControl
{
    /// <summary>
    /// Block.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class Block : UserControl
    {
        /// <summary>
        /// Each block starts as an empty ContentGrid from the XAML.
        /// </summary>
        public Block()
        {
            InitializeComponent();
        }
    }
}
