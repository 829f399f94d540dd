using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>
/// A main-window page (dashboard, orders, results...). It fills the content area on the page
/// background and is refreshed through <see cref="Reload"/> each time it is shown and after any
/// workspace change.
/// </summary>
internal abstract class ViewBase : UserControl
{
    protected ViewBase(Workspace workspace)
    {
        W = workspace;
        Dock = DockStyle.Fill;
        BackColor = Theme.Page;
        ForeColor = Theme.Text;
        Font = Theme.Regular;
        Padding = new Padding(8, 4, 8, 8);
    }

    /// <summary>The shared workspace actions (new order, results, printing...).</summary>
    public Workspace W { get; }

    /// <summary>The laboratory data store of the workspace.</summary>
    public Store Store => W.Store;

    /// <summary>Reloads the page's data from the store. The base version does nothing.</summary>
    public virtual void Reload()
    {
    }
}
