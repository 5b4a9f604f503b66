/*
 * User control whose code-behind only builds the components declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Lornetia.Shared.Models;
using NordaNex;
using NordaNex.Services;
using NordaNex.Helpers;

namespace NordaNex.Views
{
    public partial class FrontDeskControl : UserControl
    {
        public FrontDeskControl()
        {
            InitializeComponent();
        }
    }
}
