/*
 * Child window of color swatches: clicking a swatch applies its color to the owning MainPage and
 * closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace SLComikeTagGen
{
    public partial class ColorChooser : ChildWindow
    {
        // Properties
        public Color SelectedColor { get; set; }
        private MainPage mainPage { get; set; }

        // Constructor
        public ColorChooser(MainPage mainPage)
        {
            InitializeComponent();
            this.mainPage = mainPage;
        }

        private void rectangle1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Uses sender, so any rectangle wired to this handler reports its own fill. That fill
            // must be a SolidColorBrush or the cast throws. Setting DialogResult closes the
            // window.
            Rectangle r = sender as Rectangle;
            SelectedColor = ((SolidColorBrush)r.Fill).Color;
            mainPage.changeColor(SelectedColor);
            DialogResult = true;
        }
    }
}
