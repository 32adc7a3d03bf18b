/*
 * Declares an empty login window whose constructor only loads the content defined in its XAML.
 */
using System.Windows.Forms;
using Microsoft.SharePoint.Client;
using System.Windows.Controls;
using System.Windows;

namespace RalviDex
{
    /// <summary>
    /// Interaction logic for Office365Login.xaml
    /// </summary>
    public partial class Office365Login : Window
    {
        public Office365Login()
        {
            InitializeComponent();
        }
    }
}
