namespace Ixroto.Owner.Android;

/// <summary>
/// Grid placement written inline while a layout is built: <c>view.Column(1)</c>,
/// <c>view.Row(1)</c>, and <c>Children = { { view, column, row } }</c> in a Grid initializer.
/// </summary>
public static class GridPlacement
{
    public static T Row<T>(this T view, int row) where T : BindableObject
    {
        Grid.SetRow(view, row);
        return view;
    }

    public static T Column<T>(this T view, int column) where T : BindableObject
    {
        Grid.SetColumn(view, column);
        return view;
    }

    public static void Add(this IList<IView> children, View view, int column, int row)
    {
        Grid.SetColumn(view, column);
        Grid.SetRow(view, row);
        children.Add(view);
    }
}
