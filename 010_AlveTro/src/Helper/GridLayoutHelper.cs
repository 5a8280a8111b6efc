using System.Collections.Specialized;
using System.ComponentModel;
using AlveTro.Common.Enums;
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Grid;

namespace AlveTro.Helper
{
    /// <summary>
    /// Grid behaviour that reports the user's column layout changes (a column moved or resized) through
    /// <see cref="Trigger"/>, so the view can save them. Changes made between
    /// <see cref="BeginLayoutUpdate"/> and <see cref="EndLayoutUpdate"/> (the program applying a layout)
    /// are not reported.
    /// </summary>
    public class GridLayoutHelper : Behavior<GridControl>
    {
        /// <summary>
        /// One descriptor per property is shared by all instances; AddValueChanged registers each
        /// column on its own.
        /// </summary>
        private static readonly DependencyPropertyDescriptor VisibleIndexDescriptor =
            DependencyPropertyDescriptor.FromProperty(BaseColumn.VisibleIndexProperty, typeof(BaseColumn));
        private static readonly DependencyPropertyDescriptor WidthDescriptor =
            DependencyPropertyDescriptor.FromProperty(BaseColumn.WidthProperty, typeof(BaseColumn));

        /// <summary>
        /// Nesting depth. Reporting resumes only when it is back at 0.
        /// </summary>
        private int _layoutUpdateDepth;

        /// <summary>Raised with the changed columns, one detail per change.</summary>
        public event EventHandler<MyEventArgs>? Trigger;

        /// <summary>Stops reporting until the matching <see cref="EndLayoutUpdate"/>; calls nest.</summary>
        public void BeginLayoutUpdate() => _layoutUpdateDepth++;

        public void EndLayoutUpdate()
        {
            // Extra End calls stop at 0, so they cannot cancel a later Begin.
            if (_layoutUpdateDepth > 0) _layoutUpdateDepth--;
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            // Columns already present are watched here. Columns added later are picked up through
            // CollectionChanged.
            foreach (var column in AssociatedObject.Columns) Watch(column);
            AssociatedObject.Columns.CollectionChanged += Columns_CollectionChanged;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Columns.CollectionChanged -= Columns_CollectionChanged;
            // Every Watch needs a matching Unwatch, or the descriptor keeps its handlers on the
            // columns.
            foreach (var column in AssociatedObject.Columns) Unwatch(column);
            base.OnDetaching();
        }

        private void Columns_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Old items are unwatched before new ones are watched, so a replaced column ends up
            // with one handler pair.
            foreach (var column in e.OldItems?.OfType<GridColumn>() ?? []) Unwatch(column);
            foreach (var column in e.NewItems?.OfType<GridColumn>() ?? []) Watch(column);
        }

        private void Watch(GridColumn column)
        {
            VisibleIndexDescriptor.AddValueChanged(column, Column_VisibleIndexChanged);
            WidthDescriptor.AddValueChanged(column, Column_WidthChanged);
        }

        private void Unwatch(GridColumn column)
        {
            VisibleIndexDescriptor.RemoveValueChanged(column, Column_VisibleIndexChanged);
            WidthDescriptor.RemoveValueChanged(column, Column_WidthChanged);
        }

        private void Column_VisibleIndexChanged(object? sender, EventArgs e)
        {
            if (sender is GridColumn column) Report(column, LayoutChangedType.VisibleIndex, column.VisibleIndex);
        }

        private void Column_WidthChanged(object? sender, EventArgs e)
        {
            if (sender is GridColumn column) Report(column, LayoutChangedType.ColumnWidth, column.Width);
        }

        private void Report(GridColumn column, LayoutChangedType changeType, double value)
        {
            // Columns without a FieldName cannot be saved by name, so their changes are dropped.
            if (_layoutUpdateDepth > 0 || string.IsNullOrEmpty(column.FieldName)) return;

            var args = new MyEventArgs();
            args.GridChangeTypeDetails.Add(new GridChangeTypeDetail
            {
                FieldName = column.FieldName,
                LayoutChangedType = changeType,
                Value = value
            });
            Trigger?.Invoke(this, args);
        }
    }
}
