/*
 * Main either answers a command-line probe or starts the WPF launcher window. Skin builds button
 * templates from PNG images embedded in the assembly and caches the decoded images. PackCleanup
 * first checks the signed catalog and a signed pack manifest. It then clears out files the
 * manifest does not list: stray .eix/.epk packs, player .txt files in lib/inventory and three-byte
 * biolog files in lib/xml. These go to UserData and to backup folders under .dx9update. While it
 * works, it holds read locks on the files it verified and exclusive locks on the game files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;


namespace CalveTia
{
    /// <summary>
    /// Entry point that picks a single mode from the command line.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF's Application and MessageBox need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Each probe matches only when it is the sole argument. It prints one fixed token and
            // returns without creating any UI, so a calling process can learn what is supported by
            // reading stdout.
            if (args.Length == 1 && args[0] == "--public-key-hash")
            {
                // Prints the hash of the embedded public key blob in the same format Paths.Hash
                // gives for file contents.
                Console.WriteLine(Paths.Hash(TrustedKey.Blob()));
                return;
            }
            if (args.Length == 1 && args[0] == "--patch-capability")
            {
                Console.WriteLine("DX9-PATCH-2");
                return;
            }
            if (args.Length == 1 && args[0] == "--notes-capability")
            {
                Console.WriteLine("DX9-NOTES-1");
                return;
            }
            if (args.Length == 1 && args[0] == "--game-capability")
            {
                Console.WriteLine("DX9-GAME-1");
                return;
            }
            if (args.Length == 1 && args[0] == "--architecture-capability")
            {
                Console.WriteLine("DX9-ARCH-1");
                return;
            }
            if (args.Length == 1 && args[0] == "--layout-capability")
            {
                Console.WriteLine("DX9-LAYOUT-1");
                return;
            }
            if (args.Length == 1 && args[0] == "--local-distribution-capability")
            {
                Console.WriteLine("DX9-LOCAL-1");
                return;
            }
            if (args.Length == 1 && args[0] == "--inventory-migration-capability")
            {
                Console.WriteLine("DX9-INVENTORY-MIGRATION-1");
                return;
            }
            if (args.Length == 1 && args[0] == "--self-update-capability")
            {
                Console.WriteLine("DX9-SELF-UPDATE-1");
                return;
            }
            if (args.Length == 1 && args[0] == "--gardania-capability")
            {
                Console.WriteLine("DX9-GARDANIA-1");
                return;
            }
            if (args.Length == 1 && args[0] == "--signed-gardania-x86-capability")
            {
                Console.WriteLine("DX9-SIGNED-GARDANIA-X86-1");
                return;
            }
            if (args.Length == 1 && args[0] == "--launcher-version")
            {
                Console.WriteLine(SelfUpdate.BuildVersion);
                return;
            }
            // Both self-update modes share one handler. Any exception becomes a message box and
            // exit code 1 instead of an unhandled crash.
            if (args.Length == 1 && (args[0] == "--bridge" || args[0] == "--apply-launcher"))
            {
                try
                {
                    if (args[0] == "--bridge") SelfUpdate.Bridge(); else SelfUpdate.ApplyHelper();
                }
                catch (Exception e)
                {
                    MessageBox.Show("Güncelleyici yenilenemedi.\n\n" + e.Message, "Güncelleyici", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (args.Length == 2 && args[0] == "--verify-catalog")
            {
                try
                {
                    // The 8388608-byte (8 MiB) cap is checked against the file length before
                    // File.ReadAllBytes loads the whole file.
                    if (new FileInfo(args[1]).Length > 8388608) throw new IOException("Güncelleme listesi çok büyük.");
                    // Catalog.Read is given the parsed trusted key. A bad signature or format
                    // throws, and the catch below sends the message to stderr with exit code 1.
                    Catalog c = Catalog.Read(File.ReadAllBytes(args[1]), TrustedKey.Parse(TrustedKey.Blob()));
                    // On success it prints the entry count, for example "OK 42" for a catalog with
                    // 42 files.
                    Console.WriteLine("OK " + c.Files.Count);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    Environment.ExitCode = 1;
                }
                return;
            }
            // Any argument set not matched above, such as one unknown flag or three arguments, is
            // rejected. Only an empty command line reaches the window.
            if (args.Length != 0)
            {
                Console.Error.WriteLine("Geçersiz komut.");
                Environment.ExitCode = 1;
                return;
            }
            try
            {
                Application app = new Application();
                // Run blocks until the Launcher window closes, so Main returns only after the UI
                // ends.
                app.Run(new Launcher());
            }
            catch (Exception e)
            {
                // Startup failures show a dialog rather than a console message, because in this
                // mode the program was started without arguments as a window.
                MessageBox.Show("Başlatıcı açılamadı.\n\n" + e.Message + "\n\nGüncel CalveTia.exe dosyasını yeniden kurun.", "Başlatıcı hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.ExitCode = 1;
            }
        }
    }

    /// <summary>
    /// Shared gold brush, embedded image loader and template builders for the launcher's buttons.
    /// </summary>
    public static class Skin
    {
        public static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(0xc7, 0xb6, 0x9b));
        /// <summary>
        /// Caches decoded images by base name, so template builders that ask for the same sprite
        /// many times decode it once.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> images = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Returns the cached image, or loads the manifest resource "Skin.&lt;name&gt;.png". A
        /// missing resource throws FileNotFoundException with the name.
        /// </summary>
        public static BitmapImage Image(string name)
        {
            BitmapImage image;
            if (images.TryGetValue(name, out image)) return image;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Skin." + name + ".png"))
            {
                if (stream == null) throw new FileNotFoundException("Tasarım görseli bulunamadı: " + name);
                image = new BitmapImage();
                image.BeginInit();
                // OnLoad makes EndInit read the whole stream at once, which lets the using block
                // dispose the stream right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the bitmap immutable, so one cached instance can be shared by
                // every template that uses it.
                image.Freeze();
                images.Add(name, image);
                return image;
            }
        }

        /// <summary>
        /// Sets the size and canvas position first, then adds the element to the canvas.
        /// </summary>
        public static void Place(Canvas canvas, FrameworkElement item, double x, double y, double width, double height)
        {
            item.Width = width;
            item.Height = height;
            Canvas.SetLeft(item, x);
            Canvas.SetTop(item, y);
            canvas.Children.Add(item);
        }

        /// <summary>
        /// Replaces the button's template with a Border around an Image. It needs resources
        /// "&lt;image&gt;_up" and "&lt;image&gt;_&lt;hover&gt;", plus
        /// "&lt;image&gt;_&lt;disabled&gt;" when that is given. For example, image "play" with the
        /// default hover loads Skin.play_up.png and Skin.play_dn.png.
        /// </summary>
        public static void SpriteButton(Button button, string image, string caption, string hover = "dn", string disabled = null)
        {
            button.Content = null;
            button.Padding = new Thickness(0);
            button.Margin = new Thickness(0);
            button.Background = Brushes.Transparent;
            button.BorderThickness = new Thickness(0);
            button.Cursor = Cursors.Hand;
            // The sprite shows no text, so the caption is exposed only as the tooltip and the
            // automation name.
            button.ToolTip = caption;
            AutomationProperties.SetName(button, caption);
            FrameworkElementFactory frame = new FrameworkElementFactory(typeof(Border), "frame");
            frame.SetValue(Border.BorderBrushProperty, Gold);
            frame.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            FrameworkElementFactory art = new FrameworkElementFactory(typeof(System.Windows.Controls.Image), "art");
            art.SetValue(System.Windows.Controls.Image.SourceProperty, Image(image + "_up"));
            art.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Fill);
            frame.AppendChild(art);
            ControlTemplate template = new ControlTemplate(typeof(Button));
            template.VisualTree = frame;
            // Mouse-over and pressed both switch the art to the same hover sprite.
            foreach (DependencyProperty property in new DependencyProperty[] { Button.IsMouseOverProperty, ButtonBase.IsPressedProperty })
            {
                Trigger state = new Trigger { Property = property, Value = true };
                state.Setters.Add(new Setter(System.Windows.Controls.Image.SourceProperty, Image(image + "_" + hover), "art"));
                template.Triggers.Add(state);
            }
            Trigger disabled_state = new Trigger { Property = Button.IsEnabledProperty, Value = false };
            // Without a disabled sprite, a disabled button keeps its normal art at 40% opacity.
            if (disabled != null) disabled_state.Setters.Add(new Setter(System.Windows.Controls.Image.SourceProperty, Image(image + "_" + disabled), "art"));
            else disabled_state.Setters.Add(new Setter(Button.OpacityProperty, 0.4, "art"));
            template.Triggers.Add(disabled_state);
            // Keyboard focus gives the frame a 1-pixel gold border, which is the only focus cue on
            // a sprite button.
            Trigger focus_state = new Trigger { Property = Button.IsKeyboardFocusedProperty, Value = true };
            focus_state.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1), "frame"));
            template.Triggers.Add(focus_state);
            button.Template = template;
        }

        /// <summary>
        /// Text button whose outer frame is painted with a cropped region of the "main" skin image,
        /// under a translucent gradient surface.
        /// </summary>
        public static void NavigationButton(Button button, string caption)
        {
            button.Content = caption;
            button.Foreground = Gold;
            button.FontSize = 12.0;
            button.FontFamily = new FontFamily("Segoe UI");
            button.Margin = new Thickness(0);
            button.Padding = new Thickness(4);
            button.Cursor = Cursors.Hand;
            AutomationProperties.SetName(button, caption);
            FrameworkElementFactory frame = new FrameworkElementFactory(typeof(Border), "frame");
            frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            frame.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0x7e, 0x74, 0x5e)));
            // In RelativeToBoundingBox units the Viewbox values are fractions of the image. This
            // rectangle starts about 39.7% across and 19.1% down, and is about 24.6% wide and 4.8%
            // tall.
            frame.SetValue(Border.BackgroundProperty, new ImageBrush(Image("main"))
            {
                ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewbox = new Rect(0.397456279809221, 0.1907790143084261, 0.246422893481717, 0.04769475357710652),
                Stretch = Stretch.Fill
            });
            FrameworkElementFactory surface = new FrameworkElementFactory(typeof(Border), "surface");
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            surface.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
            surface.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            surface.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(90, 0xa5, 0x9a, 0x7f)));
            // An angle of 90 runs the gradient from top to bottom, and both stops have alpha 130,
            // so the frame image shows through.
            surface.SetValue(Border.BackgroundProperty, new LinearGradientBrush(Color.FromArgb(130, 104, 103, 89), Color.FromArgb(130, 42, 43, 38), 90));
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            surface.AppendChild(text);
            frame.AppendChild(surface);
            ControlTemplate template = new ControlTemplate(typeof(Button));
            template.VisualTree = frame;
            // Hover and keyboard focus share one look, so keyboard users see the same highlight as
            // mouse users.
            foreach (DependencyProperty property in new DependencyProperty[] { Button.IsMouseOverProperty, Button.IsKeyboardFocusedProperty })
            {
                Trigger state = new Trigger { Property = property, Value = true };
                state.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.BurlyWood, "frame"));
                // This setter has no target name, so it sets the button's own Foreground, and the
                // ContentPresenter's text inherits it.
                state.Setters.Add(new Setter(Button.ForegroundProperty, Brushes.Bisque));
                template.Triggers.Add(state);
            }
            Trigger pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            // Pressing darkens only the inner surface. The outer frame keeps its image background.
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0xa0, 0x24, 0x1e, 0x14)), "surface"));
            template.Triggers.Add(pressed);
            Trigger disabled = new Trigger { Property = Button.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(Button.OpacityProperty, 0.55));
            template.Triggers.Add(disabled);
            button.Template = template;
        }

        /// <summary>
        /// Plain text button. Its template binds Background, BorderBrush and Padding to the button,
        /// so values set on the button after this call still appear.
        /// </summary>
        public static void TextButton(Button button)
        {
            button.Foreground = Gold;
            button.Background = new SolidColorBrush(Color.FromRgb(0x2a, 0x27, 0x20));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(0x69, 0x5b, 0x41));
            button.BorderThickness = new Thickness(1);
            button.Padding = new Thickness(10, 7, 10, 7);
            button.Margin = new Thickness(0, 0, 0, 8);
            button.Cursor = Cursors.Hand;
            FrameworkElementFactory frame = new FrameworkElementFactory(typeof(Border), "border");
            frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            frame.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            frame.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The template has no other element for Padding, so it is applied as the margin of the
            // content presenter.
            text.SetBinding(FrameworkElement.MarginProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            frame.AppendChild(text);
            ControlTemplate template = new ControlTemplate(typeof(Button));
            template.VisualTree = frame;
            foreach (DependencyProperty property in new DependencyProperty[] { Button.IsMouseOverProperty, Button.IsKeyboardFocusedProperty })
            {
                Trigger state = new Trigger { Property = property, Value = true };
                state.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.BurlyWood, "border"));
                state.Setters.Add(new Setter(Button.ForegroundProperty, Brushes.Bisque));
                template.Triggers.Add(state);
            }
            Trigger disabled = new Trigger { Property = Button.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(Button.OpacityProperty, 0.58));
            template.Triggers.Add(disabled);
            button.Template = template;
        }
    }

    /// <summary>
    /// Moves files out of the game folder that the signed pack manifest does not list.
    /// </summary>
    public static class PackCleanup
    {
        /// <summary>
        /// Names are root-relative with forward slashes. Only direct children count:
        /// "lib/inventory/a.txt" qualifies because its last slash is at index 13, but
        /// "lib/inventory/x/a.txt" does not. A lib/xml entry must also exist on disk and pass
        /// IsBiologCache.
        /// </summary>
        public static bool IsLegacyPlayerData(string root, string name)
        {
            if (name.StartsWith("lib/inventory/", StringComparison.OrdinalIgnoreCase))
                return name.LastIndexOf('/') == "lib/inventory/".Length - 1 && name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
            if (!name.StartsWith("lib/xml/", StringComparison.OrdinalIgnoreCase) || name.LastIndexOf('/') != "lib/xml/".Length - 1)
                return false;
            string path = Paths.Safe(root, name);
            return File.Exists(path) && IsBiologCache(path);
        }

        /// <summary>
        /// Single throws if the catalog has no entry or more than one entry for the name. The
        /// opened stream goes into locks so the file stays read-only for others until Run's finally
        /// releases it.
        /// </summary>
        private static byte[] ReadVerified(string root, Catalog catalog, string name, int limit, List<FileStream> locks)
        {
            Entry entry = catalog.Files.Single(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (entry.Size < 1 || entry.Size > limit) throw new IOException("Pack listesi boyutu geçersiz.");
            FileStream file = File.Open(Paths.Safe(root, entry.Name), FileMode.Open, FileAccess.Read, FileShare.Read);
            locks.Add(file);
            // The length check runs before the buffer is allocated, so a file changed since the
            // catalog was written fails early.
            if (file.Length != entry.Size) throw new IOException("Pack listesi değişti; yeniden güncelleme kontrolü yap.");
            // The limit already bounds Size, and checked makes any overflow in the int cast throw
            // instead of wrapping.
            byte[] data = new byte[checked((int)entry.Size)];
            int offset = 0;
            int read;
            while (offset < data.Length && (read = file.Read(data, offset, data.Length - offset)) > 0) offset += read;
            if (offset != data.Length || Paths.Hash(data) != entry.Hash) throw new IOException("Pack listesi doğrulanamadı; dosyalar taşınmadı.");
            return data;
        }

        /// <summary>
        /// Returns how many files were moved, or 0 when nothing needed moving. Cancellation is
        /// checked between steps and between files.
        /// </summary>
        public static int Run(string root, Catalog catalog, RSAParameters key, CancellationToken token = default(CancellationToken))
        {
            // The catalog is parsed again from its signed envelope with the given key, so the
            // entries used below are re-checked and not taken from the caller's object.
            catalog = Catalog.Read(catalog.Envelope, key);
            List<FileStream> locks = new List<FileStream>();
            try
            {
                token.ThrowIfCancellationRequested();
                byte[] data = ReadVerified(root, catalog, "pack/manifest.txt", 1048576, locks);
                // The signature file may be at most 384 bytes.
                byte[] signature = ReadVerified(root, catalog, "pack/manifest.sig", 384, locks);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of any persisted key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(key);
                    if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature))
                        throw new IOException("Pack listesi imzası geçersiz; dosyalar taşınmadı.");
                }
                // Only printable ASCII and LF are allowed. A CR, tab or byte above 126 rejects the
                // whole manifest.
                if (data.Any(b => (b < 32 && b != 10) || b > 126)) throw new IOException("Pack listesi içeriği geçersiz.");
                // Example: "DX9-PACK-MANIFEST-1\nrelease 7\n<hash> 10 pack/index\n" splits into
                // four parts: header, release line, one entry, and the empty string after the
                // final LF. So four is the minimum, and 8195 allows at most 8192 entries.
                string[] lines = Encoding.ASCII.GetString(data).Split('\n');
                if (lines.Length < 4 || lines.Length > 8195 || lines[0] != "DX9-PACK-MANIFEST-1" || lines.Last() != "" ||
                    !lines[1].StartsWith("release ", StringComparison.Ordinal) || !uint.TryParse(lines[1].Substring(8), out uint _)) throw new IOException("Pack listesi biçimi geçersiz.");
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, Entry> expected = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                // Skip(2) drops the header and release line, and Length-3 leaves out the trailing
                // empty string.
                foreach (string line in lines.Skip(2).Take(lines.Length - 3))
                {
                    // Each entry is a 64-character lowercase hex hash, a decimal size and a name,
                    // separated by single spaces.
                    Match match = Regex.Match(line, "^([0-9a-f]{64}) ([0-9]+) (.+)$");
                    if (!match.Success || !long.TryParse(match.Groups[2].Value, out long size) || size < 0 || size > 2147483647) throw new IOException("Pack listesi kaydı geçersiz.");
                    string name = match.Groups[3].Value;
                    Paths.ValidateName(name);
                    // The manifest may not list its own two files, and a name repeated in any
                    // letter case is rejected.
                    if (name.Equals("pack/manifest.txt", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("pack/manifest.sig", StringComparison.OrdinalIgnoreCase) || !names.Add(name)) throw new IOException("Pack listesi dosya adı geçersiz.");
                    expected.Add(name, new Entry { Name = name, Hash = match.Groups[1].Value, Size = size });
                }
                // These three pack files must be in the manifest.
                if (!new[] { "pack/index", "pack/root.eix", "pack/root.epk" }.All(names.Contains)) throw new IOException("Pack listesinde gerekli dosyalar eksik.");
                // Every catalog .eix/.epk under pack/ must appear in the manifest with the same
                // hash and size. The manifest may list packs the catalog does not.
                foreach (Entry entry in catalog.Files.Where(e => e.Name.StartsWith("pack/", StringComparison.OrdinalIgnoreCase) && IsPack(e.Name)))
                {
                    if (!expected.TryGetValue(entry.Name, out Entry pack) || pack.Hash != entry.Hash || pack.Size != entry.Size)
                        throw new IOException("Güncelleme listesi ile tam pack listesi uyuşmuyor; dosyalar taşınmadı.");
                }
                // Only files directly in pack are scanned. A pack-extension file counts as extra
                // when its name is not in the manifest.
                List<string> extras = Directory.GetFiles(Paths.Safe(root, "pack")).Where(p => IsPack(p) && !names.Contains("pack/" + Path.GetFileName(p))).ToList();
                string inventory = Paths.Safe(root, "lib/inventory");
                List<string> player = Directory.Exists(inventory) ? Directory.GetFiles(inventory).Where(p => Path.GetExtension(p).Equals(".txt", StringComparison.OrdinalIgnoreCase) && !names.Contains("lib/inventory/" + Path.GetFileName(p))).ToList() : new List<string>();
                string biolog = Paths.Safe(root, "lib/xml");
                List<string> legacy = Directory.Exists(biolog) ? Directory.GetFiles(biolog).Where(p => !names.Contains("lib/xml/" + Path.GetFileName(p)) && IsBiologCache(p)).ToList() : new List<string>();
                // Returns before any game file is locked or any backup folder is created.
                if (extras.Count == 0 && player.Count == 0 && legacy.Count == 0) return 0;
                // Exclusive opens on the game files make the run fail, with nothing moved, if
                // another process such as the running game already holds them open.
                foreach (string name in GameTargets.LockNames)
                {
                    string path = Paths.Safe(root, name);
                    if (File.Exists(path))
                        locks.Add(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None));
                }
                // Every candidate is link-checked and briefly opened exclusively before any move,
                // so a file in use stops the run before the folder is partly changed.
                foreach (string path in extras.Concat(player).Concat(legacy))
                {
                    token.ThrowIfCancellationRequested();
                    Paths.CheckLinks(path);
                    using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                }
                // UTC time plus a GUID gives each run a new backup folder and leaves earlier
                // backups in place.
                string backup = Paths.Safe(root, ".dx9update/pack_backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(backup);
                foreach (string path in extras)
                {
                    token.ThrowIfCancellationRequested();
                    // The source path is rebuilt from the file name through Paths.Safe rather than
                    // taken straight from the directory listing.
                    string source = Paths.Safe(root, "pack/" + Path.GetFileName(path));
                    string target = Paths.Safe(backup, Path.GetFileName(path));
                    try { File.Move(source, target); }
                    catch (IOException error) { throw new IOException("Fazla pack dosyası yedeğe taşınamadı: " + Path.GetFileName(path) + ". Oyunu kapatıp yeniden kontrol et. Önceki yedekler .dx9update/pack_backups içinde korunur.", error); }
                }
                if (player.Count > 0)
                {
                    string userInventory = Paths.Safe(root, "UserData/inventory");
                    // Links are checked before the folder is created or written to.
                    Paths.CheckLinks(userInventory);
                    Directory.CreateDirectory(userInventory);
                    string packed = Paths.Safe(root, ".dx9update/inventory_backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                    foreach (string path in player)
                    {
                        token.ThrowIfCancellationRequested();
                        string source = Paths.Safe(root, "lib/inventory/" + Path.GetFileName(path));
                        string target = Paths.Safe(userInventory, Path.GetFileName(path));
                        // A file of the same name already in UserData/inventory is kept. The old
                        // copy goes to a backup folder, which is created only at the first such
                        // collision.
                        if (File.Exists(target))
                        {
                            Directory.CreateDirectory(packed);
                            target = Paths.Safe(packed, Path.GetFileName(path));
                        }
                        File.Move(source, target);
                    }
                }
                if (legacy.Count > 0)
                {
                    string current = Paths.Safe(root, "UserData/biolog");
                    Directory.CreateDirectory(current);
                    // Unlike the other backup folders, this name is only a GUID, with no
                    // timestamp.
                    string packed = Paths.Safe(root, ".dx9update/biolog_backups/" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(packed);
                    foreach (string path in legacy)
                    {
                        token.ThrowIfCancellationRequested();
                        string source = Paths.Safe(root, "lib/xml/" + Path.GetFileName(path));
                        string target = Paths.Safe(current, Path.GetFileName(path));
                        // FileShare.Delete lets the file be moved while this handle stays open.
                        // The handle blocks other writers, so the bytes checked here are the bytes
                        // that get moved.
                        using (FileStream file = File.Open(source, FileMode.Open, FileAccess.Read, FileShare.Delete))
                        {
                            byte[] value = new byte[3];
                            // The three bytes are checked again because the file may have changed
                            // since the scan.
                            if (file.Length != 3 || file.Read(value, 0, 3) != 3 || !IsBiologValue(value)) throw new IOException("Biyolog kaydı değişti; yeniden güncelleme kontrolü yap.");
                            // An existing UserData/biolog value wins. CreateNew throws if a file
                            // with that name appears in the meantime instead of overwriting it.
                            if (!File.Exists(target))
                            {
                                using (FileStream copy = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                    copy.Write(value, 0, value.Length);
                            }
                            // The original file goes to the backup folder whether or not its value
                            // was copied.
                            File.Move(source, Paths.Safe(packed, Path.GetFileName(path)));
                        }
                    }
                }
                // For example, 2 extra packs, 1 inventory file and 0 biolog files return 3.
                return extras.Count + player.Count + legacy.Count;
            }
            finally
            {
                // Releases the read locks on the verified manifest files and the exclusive
                // game-file locks on both success and failure.
                foreach (FileStream file in locks) file.Dispose();
            }
        }

        /// <summary>
        /// Accepts exactly "0#0", "0#1", "1#0" or "1#1".
        /// </summary>
        private static bool IsBiologValue(byte[] value)
        {
            return (value[0] == '0' || value[0] == '1') && value[1] == '#' && (value[2] == '0' || value[2] == '1');
        }

        /// <summary>
        /// A biolog cache is a file with a 1–24 character name and no dot, exactly 3 bytes long,
        /// whose bytes pass IsBiologValue. Links are checked before it is opened.
        /// </summary>
        private static bool IsBiologCache(string path)
        {
            string name = Path.GetFileName(path);
            if (name.Length < 1 || name.Length > 24 || name.Contains(".")) return false;
            Paths.CheckLinks(path);
            using (FileStream file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (file.Length != 3) return false;
                byte[] value = new byte[3];
                if (file.Read(value, 0, 3) != 3) return false;
                return IsBiologValue(value);
            }
        }

        /// <summary>
        /// Matches .eix and .epk in any letter case, whether given a bare name or a full path.
        /// </summary>
        private static bool IsPack(string path)
        {
            string extension = Path.GetExtension(path);
            return extension.Equals(".eix", StringComparison.OrdinalIgnoreCase) || extension.Equals(".epk", StringComparison.OrdinalIgnoreCase);
        }
    }
}
