/*
 * A user control with no logic of its own beyond loading its markup; List holds these in its
 * ListItems collection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PreviewSilverlight
{
    public partial class ListItem : UserControl
    {
        public ListItem()
        {
            // Builds the elements declared in the paired XAML, so it must run before any of them
            // is used.
            InitializeComponent();
        }
    }
}
