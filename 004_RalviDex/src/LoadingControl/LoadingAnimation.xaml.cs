using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace RalviDex.LoadingControl
{
    /// <summary>
    /// LoadingAnimation.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoadingAnimation : UserControl
    {

        public LoadingAnimation()
        {
            // Builds the canvas with the eighteen blocks Dot1 to Dot18; the storyboard begins when
            // the control is Loaded.
            InitializeComponent();
        }
    }
}
