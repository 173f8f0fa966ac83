/*
 * Contact Support page; its constructor only loads the markup through InitializeComponent and adds
 * no code-behind logic.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ElreRo.Desktop.Services;

namespace ElreRo.Desktop.Views
{
    /// <summary>
    /// Contact Support page.
    /// </summary>
    public partial class SupportView : UserControl
    {
        public SupportView()
        {
            InitializeComponent();
        }
    }
}
