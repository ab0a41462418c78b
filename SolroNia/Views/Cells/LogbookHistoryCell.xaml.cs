/*
 * A logbook history cell whose constructor only builds its layout through InitializeComponent.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolroNia.Views.Cells
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogbookHistoryCell : ContentView
    {
        public LogbookHistoryCell()
        {
            InitializeComponent();
        }
    }
}
