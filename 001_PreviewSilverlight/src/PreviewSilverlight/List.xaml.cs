using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace PreviewSilverlight
{
    [ContentProperty("ListItems")]
    public partial class List : UserControl
    {
        /// <summary>
        /// ContentProperty makes child elements in markup go to ListItems, which starts empty.
        /// </summary>
        public List()
        {
            InitializeComponent();
        }

        // Content Property, "ListItems".
        private ObservableCollection<ListItem> _listitems = new ObservableCollection<ListItem>();
        /// <summary>
        /// Plain CLR property with no change notification; the setter replaces the collection
        /// reference.
        /// </summary>
        public ObservableCollection<ListItem> ListItems
        {
            get { return _listitems; }
            set { _listitems = value; }

        }
    }
}
