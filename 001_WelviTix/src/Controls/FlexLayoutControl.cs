using Xamarin.Forms;

namespace WelviTix.Controls
{
    /// <summary>
    /// The graph page's wrapping layout of graphs; a plain FlexLayout.
    /// </summary>
    public class FlexLayoutControl : FlexLayout
    {
    }
}
