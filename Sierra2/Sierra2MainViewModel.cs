/*
 * Empty view model derived from ViewModelBase with no members of its own.
 */
using Telerik.Windows.Controls;

namespace Sierra2
{
    public class Sierra2MainViewModel : ViewModelBase
    {
    }
}
