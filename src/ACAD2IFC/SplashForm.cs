using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ACAD2IFC
{
    /// <summary>
    /// Pantalla de bienvenida de la add‑in: logo grande arriba, marca Talledex 3D abajo a la
    /// derecha. Se cierra sola tras el tiempo indicado o al hacer clic en ella.
    /// Las imágenes son recursos embebidos (splash-logo.png, talledex-mark.png).
    /// </summary>
    public sealed class SplashForm : Form
    {
        private readonly Timer _timer;

        /// <param name="duration">Tiempo que permanece visible antes de cerrarse solo.</param>
        public SplashForm(TimeSpan duration)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 400);
            BackColor = Color.Black;
            ShowInTaskbar = false;
            TopMost = true;

            Image logo = LoadEmbeddedImage("splash-logo.png");
            if (logo != null)
            {
                int margen = 32;
                int logoW = ClientSize.Width - margen * 2;
                // The logo height follows its aspect ratio at a width of 640 - 2 * 32 = 576. For
                // example, a 1152x400 image becomes 576x200.
                int logoH = (int)(logo.Height * (logoW / (double)logo.Width));
                var picLogo = new PictureBox
                {
                    Image = logo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Location = new Point(margen, 36),
                    Size = new Size(logoW, logoH)
                };
                Controls.Add(picLogo);
            }

            Image marca = LoadEmbeddedImage("talledex-mark.png");
            if (marca != null)
            {
                int marcaH = 40;
                // The mark height is fixed at 40, with the width taken from the aspect ratio. For
                // example, a 200x80 image becomes 100x40.
                int marcaW = (int)(marca.Width * (marcaH / (double)marca.Height));
                var picMarca = new PictureBox
                {
                    Image = marca,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Size = new Size(marcaW, marcaH)
                };
                // The location is set after the size is known, to keep the mark 20 px from the
                // right and bottom edges.
                picMarca.Location = new Point(ClientSize.Width - marcaW - 20, ClientSize.Height - marcaH - 20);
                Controls.Add(picMarca);
            }

            // The duration must be at least 1 ms, since Timer.Interval throws below 1.
            _timer = new Timer { Interval = (int)duration.TotalMilliseconds };
            // The timer is stopped before Close so that it does not tick again.
            _timer.Tick += (s, e) => { _timer.Stop(); Close(); };
            _timer.Start();

            // Clic en cualquier zona: cierra antes de que se agote el tiempo
            Click += (s, e) => Close();
        }

        private static Image LoadEmbeddedImage(string logicalName)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName))
                {
                    if (s == null) return null;
                    using (Image img = Image.FromStream(s)) return new Bitmap(img); // copia: el flujo se cierra aquí
                }
            }
            catch
            {
                return null; // Si falta el recurso, la splash se muestra sin imagen
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to no components container, so it is disposed here.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
