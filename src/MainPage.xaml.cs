/*
 * Builds a printable tag preview from user input. Text boxes are mirrored into preview text
 * blocks, and the hall list is loaded from embedded JSON once the page is loaded. The background
 * comes from a combo box or from the ColorChooser dialog, which calls back into changeColor.
 * Saving renders the preview into a fixed 2508x1764 bitmap, encodes it as JPEG and writes it to a
 * user-chosen file. Printing renders a scaled snapshot inside a padded Border as a single page.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Printing;
using System.Json;
using FluxJpeg.Core;
using FluxJpeg.Core.Encoder;


namespace SLComikeTagGen
{
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// Created in MainPage_Loaded, so saving depends on the page having loaded first.
        /// </summary>
        SaveFileDialog saveFileDialog;

        #region "json options objects for SL directly binding"
        /// <summary>
        /// Plain item objects used as the hall combo's ItemsSource; cbHall_SelectionChanged reads
        /// Name back from the selected one.
        /// </summary>
        public class HallOption
        {
            public HallOption(string _id, string _name)
            {
                id = _id;
                Name = _name;
            }
            public string id { get; set; }
            public string Name { get; set; }
        }

        public class BGColorOption
        {
            public BGColorOption(string id, string Name, string Text, string Background)
            {
                this.id = id;
                this.Name = Name;
                this.Text = Text;
                this.Background = Background;
            }
            public string id { get; set; }
            public string Name { get; set; }
            public string Text { get; set; }
            public string Background { get; set; }
        }
        #endregion

        #region "JSON String constant as data source"
        /// <summary>
        /// Each entry carries id and Name, which MainPage_Loaded reads by those exact keys to build
        /// HallOption items.
        /// </summary>
        private string HallOptionsJson = @"
[
{id:'E1', Name:'東１'},
{id:'E2', Name:'東２'},
{id:'E3', Name:'東３'},
{id:'E4', Name:'東４'},
{id:'E5', Name:'東５'},
{id:'E6', Name:'東６'},
{id:'W1', Name:'西１'},
{id:'W2', Name:'西２'}
]";
        private string BGColorOptionsJson = @"
[
{id:'1', Name:'Day1', Text:'１日目－緑色', Background:'Green'},
{id:'2', Name:'Day2', Text:'２日目－黄色', Background:'Yellow'},
{id:'3', Name:'Day3', Text:'３日目－紫色', Background:'Violet'},
{id:'4', Name:'Transparent', Text:'透明', Background:'Transparent'}
]";
        #endregion

        public MainPage()
        {
            InitializeComponent();
            Loaded += MainPage_Loaded;
        }

        /// <summary>
        ///     the initialize of MainPage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            saveFileDialog = new SaveFileDialog();
            saveFileDialog.DefaultExt = "jpg";
            saveFileDialog.Filter = "JPG Files|*.jpg";

            // read json data source in.
            JsonArray hallJsonArray = (JsonArray)JsonValue.Load(new StringReader(HallOptionsJson));
            List<HallOption> cbxHallSource = new List<HallOption>();

            // Casting a JsonValue to string extracts the text value; an entry without id or Name
            // would fail on lookup.
            foreach (JsonValue jsonValue in hallJsonArray)
            {
                cbxHallSource.Add(new HallOption((string)jsonValue["id"], (string)jsonValue["Name"]));
            }

            cbHall.ItemsSource = cbxHallSource;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            double w = TagPreview.ActualWidth;
            double h = TagPreview.ActualHeight;
            ScaleTransform t = new ScaleTransform();
            // Scales are computed per axis, so the preview is stretched to fill the bitmap
            // exactly. A 627-unit-wide preview gives ScaleX 2508/627 = 4.
            t.ScaleX = 2508 / w;
            t.ScaleY = 1764 / h;
            WriteableBitmap bitmap = new WriteableBitmap(2508,1764);
            bitmap.Render(TagPreview, t);

            bitmap.Invalidate();

            // Save
            if (saveFileDialog.ShowDialog() == true)
            {
                byte[] jpeg = CreateImageAsJpeg(bitmap, 95);
                using (Stream stream = saveFileDialog.OpenFile())
                {
                    stream.Write(jpeg, 0, jpeg.Length);
                    stream.Close();
                }
            }
        }

        // Simple function to convert a Silverlight BitmapSource to an Encoded JPEG byte[].
        private byte[] CreateImageAsJpeg(WriteableBitmap bitmap, int quality)
        {
            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            int dimension = 3;
            // One byte plane per color channel (red, green, blue), each indexed [x, y] as the
            // FluxJpeg Image expects.
            var result = new byte[dimension][,];
            for (int i = 0; i < dimension; i++)
            {
                result[i] = new byte[width, height];
            }

            for (int h = 0; h < height; h++)
            {
                for (int w = 0; w < width; w++)
                {
                    // Pixels is row-major with packed ARGB ints. Shifting and truncating to a byte
                    // picks each channel: 0xFF336699 gives R 0x33, G 0x66, B 0x99, and alpha is
                    // dropped because JPEG has no alpha channel.
                    var pixel = bitmap.Pixels[width * h + w];
                    result[0][w, h] = (byte)(pixel >> 16);
                    result[1][w, h] = (byte)(pixel >> 8);
                    result[2][w, h] = (byte)(pixel);
                }
            }

            var model = new ColorModel
            {
                colorspace = ColorSpace.RGB
            };
            var image = new FluxJpeg.Core.Image(model, result);

            var jpegStream = new MemoryStream();
            var encoder = new JpegEncoder(image, quality, jpegStream);
            encoder.Encode();

            // The encoder leaves the stream positioned at its end, so it is rewound before the
            // whole buffer is copied out.
            jpegStream.Seek(0, SeekOrigin.Begin);

            byte[] jpegArray = new byte[jpegStream.Length];
            jpegStream.Read(jpegArray, 0, (int)jpegStream.Length);

            return jpegArray;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            PrintDocument doc = new PrintDocument();
            // PrintPage is raised for each page; HasMorePages stays at its default false, so only
            // one page prints. Print, like the save dialog, needs a user-initiated event.
            doc.PrintPage += OnPrintPage;
            doc.Print("SLComikeTagGet print");
        }

        private void OnPrintPage(object sender, PrintPageEventArgs args)
        {
            double w = TagPreview.ActualWidth;
            double h = TagPreview.ActualHeight;
            ScaleTransform t = new ScaleTransform();
            // Scales the preview to 688x484 units per axis, the same stretching approach used for
            // the JPEG export.
            t.ScaleX = 688 / w;
            t.ScaleY = 484 / h;

            Border visual = new Border();
            // The 20-unit padding keeps the snapshot away from the page edge; top alignment pins
            // it to the top of the page.
            visual.Padding = new Thickness(20);
            WriteableBitmap bitmap = new WriteableBitmap(TagPreview, t);
            System.Windows.Controls.Image body = new System.Windows.Controls.Image();
            body.Source = bitmap;
            body.VerticalAlignment = VerticalAlignment.Top;
            visual.Child = body;

            args.PageVisual = visual;
        }

        private void cbBGColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            // The combo's items must be ComboBoxItem instances. The chosen item's own Background
            // brush becomes the preview background.
            ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
            TagPreview.Background = item.Background;
        }

        /// <summary>
        /// Public so ColorChooser can apply a color picked in its dialog.
        /// </summary>
        public void changeColor(Color color)
        {
            TagPreview.Background = new SolidColorBrush(color);
        }

        private void cbHall_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast relies on ItemsSource holding HallOption objects, as set in
            // MainPage_Loaded.
            tbHall.Text = ((HallOption)cbHall.SelectedItem).Name;
        }

        private void tbxDate_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbDate.Text = tbxDate.Text;
        }

        private void tbxLocation_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbLocation.Text = tbxLocation.Text;
        }

        private void tbxCircleName_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbCircleName.Text = tbxCircleName.Text;
        }

        private void tbxOwnerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbOwnerName.Text = tbxOwnerName.Text;
        }

        private void btnCalendar_Click(object sender, RoutedEventArgs e)
        {
            // Opens the date picker's drop-down, so this button acts as the calendar trigger.
            dpcDate.IsDropDownOpen = true;
        }

        private void dpcDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Writing into tbxDate raises tbxDate_TextChanged, which in turn updates the preview's
            // tbDate, so a picked date flows through to the tag.
            tbxDate.Text = dpcDate.Text;
        }

        private void btnChooseColor_Click(object sender, RoutedEventArgs e)
        {
            ColorChooser cc = new ColorChooser(this);
            // Show is non-modal and returns at once. The color is applied later by the dialog
            // through changeColor, not here.
            cc.Show();
        }
    }
}
