/*
 * Wraps a list in a WPF ListCollectionView and passes each collection change on through a public
 * delegate field, which is invoked only after the base view has handled the change.
 */
namespace fit.BookDesigner
{
    class MyCollectionView : System.Windows.Data.ListCollectionView
    {
        public System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;
        public MyCollectionView(System.Collections.IList list) : base(list)
        {
        }

        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            if (CollectionChanged != null)
            {
                CollectionChanged(this, e);
            }
        }
    }
}
