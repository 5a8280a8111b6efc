// Compile-only stand-in for the DevExpress suite (DevExpress.Xpf.Grid), not DevExpress: only the names AlveTro's XAML and code use.
// The grid is a plain WPF control holding its columns and view; it shows, selects, sorts and exports nothing, and its
// events are declared but never raised.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraGrid;
using DevExpress.Xpf.Editors.Settings;

namespace DevExpress.Xpf.Grid
{
    public enum AutoGenerateColumnsMode { None, AddNew, KeepOld, RemoveOld }
    public enum GridMenuType { Column }
    public enum TableViewHitTest { None }
    public enum MultiSelectMode { None, Row, Cell, MultipleRow }

    public interface IChildNodesSelector
    {
        IEnumerable SelectChildren(object item);
    }

    public abstract class BaseColumn : FrameworkContentElement
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(BaseColumn));
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

        public static readonly DependencyProperty HeaderToolTipProperty =
            DependencyProperty.Register(nameof(HeaderToolTip), typeof(object), typeof(BaseColumn));
        public object HeaderToolTip { get => GetValue(HeaderToolTipProperty); set => SetValue(HeaderToolTipProperty, value); }

        public static readonly DependencyProperty VisibleProperty =
            DependencyProperty.Register(nameof(Visible), typeof(bool), typeof(BaseColumn), new PropertyMetadata(true));
        public bool Visible { get => (bool)GetValue(VisibleProperty); set => SetValue(VisibleProperty, value); }

        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register(nameof(Width), typeof(double), typeof(BaseColumn), new PropertyMetadata(double.NaN));
        public double Width { get => (double)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }

        public static readonly DependencyProperty VisibleIndexProperty =
            DependencyProperty.Register(nameof(VisibleIndex), typeof(int), typeof(BaseColumn), new PropertyMetadata(-1));
        public int VisibleIndex { get => (int)GetValue(VisibleIndexProperty); set => SetValue(VisibleIndexProperty, value); }
    }

    public abstract class ColumnBase : BaseColumn
    {
        public static readonly DependencyProperty FieldNameProperty =
            DependencyProperty.Register(nameof(FieldName), typeof(string), typeof(ColumnBase));
        public string FieldName { get => (string)GetValue(FieldNameProperty); set => SetValue(FieldNameProperty, value); }

        public static readonly DependencyProperty AllowEditingProperty =
            DependencyProperty.Register(nameof(AllowEditing), typeof(DefaultBoolean), typeof(ColumnBase), new PropertyMetadata(DefaultBoolean.Default));
        public DefaultBoolean AllowEditing { get => (DefaultBoolean)GetValue(AllowEditingProperty); set => SetValue(AllowEditingProperty, value); }

        public static readonly DependencyProperty ReadOnlyProperty =
            DependencyProperty.Register(nameof(ReadOnly), typeof(bool), typeof(ColumnBase));
        public bool ReadOnly { get => (bool)GetValue(ReadOnlyProperty); set => SetValue(ReadOnlyProperty, value); }

        public static readonly DependencyProperty EditSettingsProperty =
            DependencyProperty.Register(nameof(EditSettings), typeof(BaseEditSettings), typeof(ColumnBase));
        public BaseEditSettings EditSettings { get => (BaseEditSettings)GetValue(EditSettingsProperty); set => SetValue(EditSettingsProperty, value); }

        public static readonly DependencyProperty CellTemplateProperty =
            DependencyProperty.Register(nameof(CellTemplate), typeof(DataTemplate), typeof(ColumnBase));
        public DataTemplate CellTemplate { get => (DataTemplate)GetValue(CellTemplateProperty); set => SetValue(CellTemplateProperty, value); }

        public static readonly DependencyProperty CellDisplayTemplateProperty =
            DependencyProperty.Register(nameof(CellDisplayTemplate), typeof(DataTemplate), typeof(ColumnBase));
        public DataTemplate CellDisplayTemplate { get => (DataTemplate)GetValue(CellDisplayTemplateProperty); set => SetValue(CellDisplayTemplateProperty, value); }

        public static readonly DependencyProperty CellEditTemplateProperty =
            DependencyProperty.Register(nameof(CellEditTemplate), typeof(DataTemplate), typeof(ColumnBase));
        public DataTemplate CellEditTemplate { get => (DataTemplate)GetValue(CellEditTemplateProperty); set => SetValue(CellEditTemplateProperty, value); }

        public static readonly DependencyProperty CellStyleProperty =
            DependencyProperty.Register(nameof(CellStyle), typeof(Style), typeof(ColumnBase));
        public Style CellStyle { get => (Style)GetValue(CellStyleProperty); set => SetValue(CellStyleProperty, value); }

        public static readonly DependencyProperty HeaderTemplateProperty =
            DependencyProperty.Register(nameof(HeaderTemplate), typeof(DataTemplate), typeof(ColumnBase));
        public DataTemplate HeaderTemplate { get => (DataTemplate)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }

        public static readonly DependencyProperty HorizontalHeaderContentAlignmentProperty =
            DependencyProperty.Register(nameof(HorizontalHeaderContentAlignment), typeof(HorizontalAlignment), typeof(ColumnBase));
        public HorizontalAlignment HorizontalHeaderContentAlignment
        {
            get => (HorizontalAlignment)GetValue(HorizontalHeaderContentAlignmentProperty);
            set => SetValue(HorizontalHeaderContentAlignmentProperty, value);
        }

        public static readonly DependencyProperty UnboundTypeProperty =
            DependencyProperty.Register(nameof(UnboundType), typeof(UnboundColumnType), typeof(ColumnBase));
        public UnboundColumnType UnboundType { get => (UnboundColumnType)GetValue(UnboundTypeProperty); set => SetValue(UnboundTypeProperty, value); }

        public static readonly DependencyProperty SortOrderProperty =
            DependencyProperty.Register(nameof(SortOrder), typeof(ColumnSortOrder), typeof(ColumnBase));
        public ColumnSortOrder SortOrder { get => (ColumnSortOrder)GetValue(SortOrderProperty); set => SetValue(SortOrderProperty, value); }

        public static readonly DependencyProperty SortModeProperty =
            DependencyProperty.Register(nameof(SortMode), typeof(ColumnSortMode), typeof(ColumnBase));
        public ColumnSortMode SortMode { get => (ColumnSortMode)GetValue(SortModeProperty); set => SetValue(SortModeProperty, value); }

        public static readonly DependencyProperty SortIndexProperty =
            DependencyProperty.Register(nameof(SortIndex), typeof(int), typeof(ColumnBase), new PropertyMetadata(-1));
        public int SortIndex { get => (int)GetValue(SortIndexProperty); set => SetValue(SortIndexProperty, value); }

        public static readonly DependencyProperty AllowSortingProperty =
            DependencyProperty.Register(nameof(AllowSorting), typeof(DefaultBoolean), typeof(ColumnBase), new PropertyMetadata(DefaultBoolean.Default));
        public DefaultBoolean AllowSorting { get => (DefaultBoolean)GetValue(AllowSortingProperty); set => SetValue(AllowSortingProperty, value); }

        public static readonly DependencyProperty AllowColumnFilteringProperty =
            DependencyProperty.Register(nameof(AllowColumnFiltering), typeof(DefaultBoolean), typeof(ColumnBase), new PropertyMetadata(DefaultBoolean.Default));
        public DefaultBoolean AllowColumnFiltering { get => (DefaultBoolean)GetValue(AllowColumnFilteringProperty); set => SetValue(AllowColumnFilteringProperty, value); }

        public static readonly DependencyProperty AllowSearchPanelProperty =
            DependencyProperty.Register(nameof(AllowSearchPanel), typeof(DefaultBoolean), typeof(ColumnBase), new PropertyMetadata(DefaultBoolean.Default));
        public DefaultBoolean AllowSearchPanel { get => (DefaultBoolean)GetValue(AllowSearchPanelProperty); set => SetValue(AllowSearchPanelProperty, value); }

        public static readonly DependencyProperty AllowAutoFilterProperty =
            DependencyProperty.Register(nameof(AllowAutoFilter), typeof(bool), typeof(ColumnBase), new PropertyMetadata(true));
        public bool AllowAutoFilter { get => (bool)GetValue(AllowAutoFilterProperty); set => SetValue(AllowAutoFilterProperty, value); }

        public static readonly DependencyProperty AllowIncrementalSearchProperty =
            DependencyProperty.Register(nameof(AllowIncrementalSearch), typeof(bool), typeof(ColumnBase), new PropertyMetadata(true));
        public bool AllowIncrementalSearch { get => (bool)GetValue(AllowIncrementalSearchProperty); set => SetValue(AllowIncrementalSearchProperty, value); }
    }

    public class GridColumn : ColumnBase { }

    public class GridColumnCollection : ObservableCollection<GridColumn>
    {
        public GridColumn this[string fieldName] => this.FirstOrDefault(c => c.FieldName == fieldName);
    }

    public class GridCell
    {
        public GridColumn Column { get; set; }
    }

    public class TableViewHitInfo
    {
        public TableViewHitTest HitTest { get; set; }
        public int RowHandle { get; set; }
        public GridColumn Column { get; set; }
        public bool InRowCell { get; set; }
    }

    public abstract class DataViewBase : Control
    {
        public DataControlBase DataControl { get; internal set; }

        public static readonly DependencyProperty AllowEditingProperty =
            DependencyProperty.Register(nameof(AllowEditing), typeof(bool), typeof(DataViewBase), new PropertyMetadata(true));
        public bool AllowEditing { get => (bool)GetValue(AllowEditingProperty); set => SetValue(AllowEditingProperty, value); }

        public static readonly DependencyProperty FocusedRowHandleProperty =
            DependencyProperty.Register(nameof(FocusedRowHandle), typeof(int), typeof(DataViewBase));
        public int FocusedRowHandle { get => (int)GetValue(FocusedRowHandleProperty); set => SetValue(FocusedRowHandleProperty, value); }

        public event FocusedRowChangedEventHandler FocusedRowChanged { add { } remove { } }

        /// <summary>
        /// Both do nothing here; DevExpress opens an editor for the focused cell and commits its
        /// value.
        /// </summary>
        public void ShowEditor() { }
        public void PostEditor() { }
        /// <summary>
        /// Throws here; the DevExpress view writes the grid's rows to an XLSX file at the given
        /// path.
        /// </summary>
        public void ExportToXlsx(string filePath) => throw new NotSupportedException("The DevExpress stand-in exports no grids.");
        /// <summary>
        /// Throws here; DevExpress opens a print preview window for the view.
        /// </summary>
        public void ShowPrintPreviewDialog(Window owner) => throw new NotSupportedException("The DevExpress stand-in shows no print previews.");
    }

    public abstract class GridDataViewBase : DataViewBase
    {
        public GridControl Grid => DataControl as GridControl;
    }

    public abstract class GridViewBase : GridDataViewBase
    {
        public static readonly DependencyProperty ShowGroupPanelProperty =
            DependencyProperty.Register(nameof(ShowGroupPanel), typeof(bool), typeof(GridViewBase), new PropertyMetadata(true));
        public bool ShowGroupPanel { get => (bool)GetValue(ShowGroupPanelProperty); set => SetValue(ShowGroupPanelProperty, value); }

        /// <summary>
        /// Never filled here; DevExpress lists the shown columns in display order.
        /// </summary>
        public IList<GridColumn> VisibleColumns { get; protected set; } = new List<GridColumn>();

        public event CellValueChangedEventHandler CellValueChanged { add { } remove { } }
        public event CellValueChangedEventHandler CellValueChanging { add { } remove { } }
    }

    public class TableView : GridViewBase
    {
        public static readonly DependencyProperty FocusedColumnProperty =
            DependencyProperty.Register(nameof(FocusedColumn), typeof(GridColumn), typeof(TableView));
        public GridColumn FocusedColumn { get => (GridColumn)GetValue(FocusedColumnProperty); set => SetValue(FocusedColumnProperty, value); }

        /// <summary>
        /// Returns blank info whatever the element (HitTest None, RowHandle 0, no column);
        /// DevExpress reports the row and column under it.
        /// </summary>
        public TableViewHitInfo CalcHitInfo(DependencyObject d) => new();
        /// <summary>
        /// Always empty here, and SelectCells below selects nothing; DevExpress returns the
        /// selected cells.
        /// </summary>
        public IList<GridCell> GetSelectedCells() => new List<GridCell>();
        public void SelectCells(int startRowHandle, GridColumn startColumn, int endRowHandle, GridColumn endColumn) { }
    }

    public abstract class DataControlBase : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(object), typeof(DataControlBase));
        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        public static readonly DependencyProperty ColumnsSourceProperty =
            DependencyProperty.Register(nameof(ColumnsSource), typeof(IEnumerable), typeof(DataControlBase));
        public IEnumerable ColumnsSource { get => (IEnumerable)GetValue(ColumnsSourceProperty); set => SetValue(ColumnsSourceProperty, value); }

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(DataControlBase),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(DataControlBase));
        public IList SelectedItems { get => (IList)GetValue(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }

        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register(nameof(SelectionMode), typeof(MultiSelectMode), typeof(DataControlBase));
        public MultiSelectMode SelectionMode { get => (MultiSelectMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }

        public event SelectedItemChangedEventHandler SelectedItemChanged { add { } remove { } }
        public event GridSelectionChangedEventHandler SelectionChanged { add { } remove { } }
        public event CurrentColumnChangedEventHandler CurrentColumnChanged { add { } remove { } }

        // The stand-in holds no rows.
        public object GetRow(int rowHandle) => null;
        public void RefreshRow(int rowHandle) { }
        public void BeginSelection() { }
        public void EndSelection() { }
        public void UnselectAll() { }
    }

    public class GridControl : DataControlBase
    {
        public static readonly DependencyProperty ViewProperty =
            DependencyProperty.Register(nameof(View), typeof(DataViewBase), typeof(GridControl), new PropertyMetadata(null, OnViewChanged));
        public DataViewBase View { get => (DataViewBase)GetValue(ViewProperty); set => SetValue(ViewProperty, value); }

        public static readonly DependencyProperty AutoGenerateColumnsProperty =
            DependencyProperty.Register(nameof(AutoGenerateColumns), typeof(AutoGenerateColumnsMode), typeof(GridControl));
        public AutoGenerateColumnsMode AutoGenerateColumns
        {
            get => (AutoGenerateColumnsMode)GetValue(AutoGenerateColumnsProperty);
            set => SetValue(AutoGenerateColumnsProperty, value);
        }

        public static readonly DependencyProperty CurrentColumnProperty =
            DependencyProperty.Register(nameof(CurrentColumn), typeof(GridColumn), typeof(GridControl));
        public GridColumn CurrentColumn { get => (GridColumn)GetValue(CurrentColumnProperty); set => SetValue(CurrentColumnProperty, value); }

        public GridColumnCollection Columns { get; } = new();

        /// <summary>
        /// Always 0 here; DevExpress counts the rows the grid currently shows.
        /// </summary>
        public int VisibleRowCount => 0;
        /// <summary>
        /// Returns the index unchanged; DevExpress maps it through the current sorting and
        /// grouping, so handles and indexes can differ.
        /// </summary>
        public int GetRowHandleByVisibleIndex(int visibleIndex) => visibleIndex;
        /// <summary>
        /// Always false here, while DevExpress reports true for group rows.
        /// </summary>
        public bool IsGroupRowHandle(int rowHandle) => false;
        /// <summary>
        /// Null here, and SetCellValue drops the value; DevExpress reads and writes the bound row's
        /// field.
        /// </summary>
        public object GetCellValue(int rowHandle, string fieldName) => null;
        public void SetCellValue(int rowHandle, string fieldName, object value) { }

        static void OnViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is DataViewBase view) view.DataControl = (GridControl)d;
        }
    }

    public class TreeListNode
    {
        public bool IsExpanded { get; set; }
    }

    public class TreeViewControl : DataControlBase
    {
        /// <summary>
        /// Stays empty here because no nodes are built from ItemsSource.
        /// </summary>
        public ObservableCollection<TreeListNode> Nodes { get; } = new();

        public static readonly DependencyProperty ChildNodesPathProperty =
            DependencyProperty.Register(nameof(ChildNodesPath), typeof(string), typeof(TreeViewControl));
        public string ChildNodesPath { get => (string)GetValue(ChildNodesPathProperty); set => SetValue(ChildNodesPathProperty, value); }

        public static readonly DependencyProperty TreeViewFieldNameProperty =
            DependencyProperty.Register(nameof(TreeViewFieldName), typeof(string), typeof(TreeViewControl));
        public string TreeViewFieldName { get => (string)GetValue(TreeViewFieldNameProperty); set => SetValue(TreeViewFieldNameProperty, value); }

        public static readonly DependencyProperty ShowCheckboxesProperty =
            DependencyProperty.Register(nameof(ShowCheckboxes), typeof(bool), typeof(TreeViewControl));
        public bool ShowCheckboxes { get => (bool)GetValue(ShowCheckboxesProperty); set => SetValue(ShowCheckboxesProperty, value); }

        public static readonly DependencyProperty CheckBoxFieldNameProperty =
            DependencyProperty.Register(nameof(CheckBoxFieldName), typeof(string), typeof(TreeViewControl));
        public string CheckBoxFieldName { get => (string)GetValue(CheckBoxFieldNameProperty); set => SetValue(CheckBoxFieldNameProperty, value); }
    }

    public class SelectedItemChangedEventArgs : RoutedEventArgs
    {
        public object NewItem { get; set; }
    }

    public delegate void SelectedItemChangedEventHandler(object sender, SelectedItemChangedEventArgs e);

    public class GridSelectionChangedEventArgs : RoutedEventArgs { }

    public delegate void GridSelectionChangedEventHandler(object sender, GridSelectionChangedEventArgs e);

    public class CurrentColumnChangedEventArgs : RoutedEventArgs { }

    public delegate void CurrentColumnChangedEventHandler(object sender, CurrentColumnChangedEventArgs e);

    public class CellValueChangedEventArgs : RoutedEventArgs
    {
        public GridColumn Column { get; set; }
        public object Value { get; set; }
        public object Row { get; set; }
    }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public class InitNewRowEventArgs : RoutedEventArgs
    {
        public int RowHandle { get; set; }
    }

    public class GridEventArgs : RoutedEventArgs { }

    public class FocusedRowChangedEventArgs : RoutedEventArgs { }

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public class RowDoubleClickEventArgs : RoutedEventArgs
    {
        public new DataViewBase Source { get; set; }
        public TableViewHitInfo HitInfo { get; set; }
    }

    public class ShowingEditorEventArgs : RoutedEventArgs
    {
        public GridColumn Column { get; set; }
        public bool Cancel { get; set; }
    }

    public class GridCellValidationEventArgs : RoutedEventArgs
    {
        public GridColumn Column { get; set; }
        public object Value { get; set; }
        public object Row { get; set; }
        public bool IsValid { get; set; } = true;
        public object ErrorContent { get; set; }
    }

    public class CustomColumnSortEventArgs : RoutedEventArgs
    {
        public GridColumn Column { get; set; }
        public object Value1 { get; set; }
        public object Value2 { get; set; }
        public int Result { get; set; }
    }

    public class GridMenuEventArgs : RoutedEventArgs
    {
        public GridMenuType MenuType { get; set; }
        public ObservableCollection<object> Customizations { get; } = new();
    }
}
