/*
 * Runs one row of a sharing list, where each row holds a CloudFile record for a numbered slot and
 * shares a local file, a QR-code image or a web link through it. Picking a file goes through
 * OnOpenClick to FileShare or ImageShare. These hash the file, sign a parameter string with
 * GetAuthorization, and then either take a cached record from CacheHit or upload on a worker
 * thread in UploadFile, whose result comes back through the Dispatcher. Typing a link calls
 * TryFavicon, which fetches the page for its icon, title and pwd query value. Edits to remark,
 * password, share or expiry go through ConfigUpdate, which saves the record to LocalConfig under
 * fileId and posts it to the upload endpoint, while Refresh detaches every change handler as it
 * writes the controls so that loading a record does not itself trigger ConfigUpdate.
 */
using RenlaVia.Model;
using RenlaVia.Utils;
using Microsoft.Win32;
using Presenter.Windows;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Presenter.Controls
{
    public partial class ShareItem : UserControl
    {
        /// <summary>
        /// Vender, Model and DeviceId are sent as the v, m and d fields of every signed parameter
        /// string, and Vender plus DeviceId also prefix the file bytes in GetHash, so changing any
        /// of them changes both the hash and the signature.
        /// </summary>
        internal string Vender = "renlavia";
        internal string Model = "T100";
        internal string DeviceId = "666666";
        /// <summary>
        /// Created on first use by InitCookies and then handed to every request this row makes, so
        /// cookies set by one response go along with this row's later requests.
        /// </summary>
        private CookieContainer Cookies = null;
        /// <summary>
        /// True while the row is collapsed to its 52-unit header; buttonMoreClick toggles it and
        /// Fold reads it.
        /// </summary>
        private bool FoldMore = true;
        /// <summary>
        /// Last link text for which a favicon lookup was started; OnResourceChanged measures how
        /// much the text has grown against it.
        /// </summary>
        private string url = "";
        /// <summary>
        /// Timestamp of that lookup from StaticMethods.GetTimeStamp(false), used together with url
        /// to throttle lookups while the user types.
        /// </summary>
        private ulong changeTimestamp = 0;
        /// <summary>
        /// Base endpoint, passed through LocalConfig.CloudUrl, for file uploads, cache checks and
        /// config posts; CacheHit and ConfigUpdate append "/DeviceId?r=number" to it.
        /// </summary>
        private string uploadUrl = LocalConfig.CloudUrl("https://cloud.share-host.example/ul/");
        /// <summary>
        /// Endpoint that ImageShare posts images to; UploadFile reads a Url and an Error field from
        /// its reply.
        /// </summary>
        private string recognizeUrl = LocalConfig.CloudUrl("https://www.share-host.example/recognize/");
        /// <summary>
        /// Slot index of the current record, copied from CloudFile.Index by the QrFile setter. It
        /// is the key for LocalConfig.SetQrFile and the i field of the signed parameters, and it
        /// stays 0 until a record with a nonzero index is assigned.
        /// </summary>
        private uint fileId = 0;

        /// <summary>
        /// Every ShareItem sets a record of its own in its constructor, so this default instance
        /// is never edited or saved.
        /// </summary>
        internal static readonly DependencyProperty QrFileProperty =
             DependencyProperty.Register("QrFile", typeof(CloudFile), typeof(ShareItem), new PropertyMetadata(new CloudFile(1)));
        /// <summary>
        /// Holds the icon last found for the row. GetFavicon and the file branch of RefreshLogo
        /// write it, while the other logo kinds leave it as it was.
        /// </summary>
        internal static readonly DependencyProperty LogoProperty =
            DependencyProperty.Register("Logo", typeof(BitmapImage), typeof(ShareItem), new PropertyMetadata(new BitmapImage()));

        /// <summary>
        /// The getter returns the stored record object itself, so ConfigUpdate, TryFavicon and the
        /// upload callbacks change the live record by setting its fields; only the setter rewrites
        /// the controls.
        /// </summary>
        internal CloudFile QrFile
        {
            // Index 0 marks no slot, and the control is cleared. Any other index keeps its slot ID
            // even when the record is expired or holds neither a name nor a URL, in which case
            // the fields are cleared and the row holds a fresh record of its own for that slot.
            set
            {
                
                // A null value is handled like index 0: the fields are cleared, while fileId and
                // the stored record keep their old values.
                if (value == null || value.Index == 0)
                {
                    SetEmpty();
                    return;
                }
                fileId = value.Index;
                // && binds tighter than ||, so this reads as "expired, or both Name and Url
                // empty".
                if (value.IsExpired() || value.Name.Length == 0 && value.Url.Length == 0)
                {
                    //值不存在或者已经过期清空
                    SetValue(QrFileProperty, new CloudFile(value.Index));
                    SetEmpty();
                    
                }
                else
                {
                    // The given object itself becomes the stored record, so later edits through
                    // QrFile also change what the caller passed in.
                    SetValue(QrFileProperty, value);
                    // Refresh(true) writes the controls from the record and, for a link record,
                    // also starts a favicon lookup.
                    Refresh(true);
                }
                
            }
            get { return (CloudFile)GetValue(QrFileProperty); }
        }

        /// <summary>
        /// Plain wrapper over LogoProperty with no extra logic in either accessor.
        /// </summary>
        internal BitmapImage Logo
        {
            set
            {
                SetValue(LogoProperty, value);
            }
            get { return (BitmapImage)GetValue(LogoProperty); }
        }

        /// <summary>
        /// Steps run in a set order: the record is set, then the labels and the collapsed height,
        /// and only then are the change handlers attached.
        /// </summary>
        internal ShareItem()
        {
            InitializeComponent();
            // Gives this row a record of its own for slot 1. fileId is not set here, so it stays 0
            // until the QrFile setter assigns a record with a nonzero index.
            SetValue(QrFileProperty, new CloudFile(1));

            // GetExpireDuration maps combo indexes 0 to 7 to 1, 2, 4 and 8 hours and then 1, 2, 4
            // and 7 days, and these eight labels fill those choices.
            qrExpires1H.Content = RenlaVia.Utils.StaticMethods.GetResource("QrExpires1H");
            qrExpires2H.Content = RenlaVia.Utils.StaticMethods.GetResource("QrExpires2H");
            qrExpires4H.Content = RenlaVia.Utils.StaticMethods.GetResource("QrExpires4H");
            qrExpires8H.Content = RenlaVia.Utils.StaticMethods.GetResource("QrExpires8H");
            qrExpires1D.Content = RenlaVia.Utils.StaticMethods.GetResource("QrExpires1D");
            qrExpires2D.Content = RenlaVia.Utils.StaticMethods.GetResource("QrExpires2D");
            qrExpires4D.Content = RenlaVia.Utils.StaticMethods.GetResource("QrExpires4D");
            qrExpires7D.Content = RenlaVia.Utils.StaticMethods.GetResource("QrExpires7D");

            // FoldMore starts true, so this applies the collapsed 52-unit height.
            Fold();
            // The handlers are attached last so that filling the controls above does not call
            // ConfigUpdate; Refresh detaches and reattaches this same set of eight.
            textboxResource.TextChanged += OnResourceChanged;
            textboxRemark.TextChanged += OnRemarkChanged;
            textboxPassword.TextChanged += OnPasswordTextChanged;
            checkBoxEnable.Checked += OnShareChecked;
            checkBoxEnable.Unchecked += OnShareChecked;
            checkBoxPassword.Checked += OnPasswordChecked;
            checkBoxPassword.Unchecked += OnPasswordChecked;
            comboBoxExpires.DropDownClosed += OnExpiresDropDownClosed;
        }

        /// <summary>
        /// Reads the Share flag from the stored record, not from checkBoxEnable; the two agree only
        /// after ConfigUpdate or Refresh has synced them.
        /// </summary>
        internal bool ShareEnable()
        {
            return QrFile.Share;
        }

        /// <summary>
        /// Clears the visible controls only, leaving the stored record, fileId and the logo as they
        /// are. The change handlers stay attached, so these edits reach ConfigUpdate, which returns
        /// early while the record has neither a name nor a URL.
        /// </summary>
        private void SetEmpty()
        {
            textboxResource.Text = "";
            textboxRemark.Text = "";
            checkBoxEnable.IsChecked = false;
            checkBoxPassword.IsChecked = false;
            textboxPassword.Text = "";
            textboxPassword.IsEnabled = false;
        }

        /// <summary>
        /// Sets the icon in the resource box by share kind: 0 is a local file with its system icon,
        /// 1 a link, 2 an image and 3 a QR image. Kinds 1 to 3 use bundled images and clear the
        /// record's LogoImage, and any other value changes nothing.
        /// </summary>
        private void RefreshLogo(string filename, int type)
        {
            switch (type)
            {
                case 0:
                    { //文件共享
                        // Only this branch also sets the Logo property. When no icon is returned,
                        // a bundled generic file image is shown and LogoImage is cleared, while
                        // Logo keeps its previous value.
                        var logo = FileIconLoader.GetFileIcon(filename, true);
                        if (logo != null)
                        {
                            textboxResource.Logo = logo;
                            Logo = logo;
                            QrFile.LogoImage = logo;
                        }
                        else
                        {
                            textboxResource.Logo = new BitmapImage(new Uri(StaticMethods.GetImageResourceUri("ShareFile.png"), UriKind.RelativeOrAbsolute));
                            QrFile.LogoImage = null;
                        }
                    }
                    break;
                case 1:
                    { //链接共享
                        textboxResource.Logo = new BitmapImage(new Uri(StaticMethods.GetImageResourceUri("ShareWorldWild.png"), UriKind.RelativeOrAbsolute));
                        QrFile.LogoImage = null;
                    }
                    break;
                case 2:
                    { //图片共享
                        textboxResource.Logo = new BitmapImage(new Uri(StaticMethods.GetImageResourceUri("ShareImage.png"), UriKind.RelativeOrAbsolute));
                        QrFile.LogoImage = null;
                    }
                    break;
                case 3:
                    { //二维码图片
                        textboxResource.Logo = new BitmapImage(new Uri(StaticMethods.GetImageResourceUri("ShareQrCode.png"), UriKind.RelativeOrAbsolute));
                        QrFile.LogoImage = null;
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes every control from the stored record according to its Type: 0 for a file, 1 for a
        /// link, 2 for an image or QR code. The handlers are detached first because each write
        /// below would otherwise call ConfigUpdate or TryFavicon and send half-written values back
        /// to the record and the server.
        /// </summary>
        private void Refresh(bool favicon)
        {
            textboxResource.TextChanged -= OnResourceChanged;
            textboxRemark.TextChanged -= OnRemarkChanged;
            textboxPassword.TextChanged -= OnPasswordTextChanged;
            checkBoxEnable.Checked -= OnShareChecked;
            checkBoxEnable.Unchecked -= OnShareChecked;
            checkBoxPassword.Checked -= OnPasswordChecked;
            checkBoxPassword.Unchecked -= OnPasswordChecked;
            comboBoxExpires.DropDownClosed -= OnExpiresDropDownClosed;

            // A Type outside 0 to 2 leaves the controls untouched, so the row keeps showing
            // whatever it showed before.
            switch (QrFile.Type)
            {
                case 0:
                    {
                        // These row heights decide what Fold can reveal: a file shows both the
                        // password and the expiry lines, a link shows only the password line, and
                        // an image shows neither.
                        gridPassword.Height = new GridLength(42);
                        gridExpire.Height = new GridLength(42);
                        textboxResource.Text = QrFile.Name;
                        textboxRemark.Text = QrFile.Remark;
                        checkBoxEnable.IsChecked = QrFile.Share;
                        checkBoxPassword.IsChecked = QrFile.Password;
                        // The code is shown only when the password flag is set, so a stored code
                        // without the flag appears as an empty box.
                        textboxPassword.Text = QrFile.Password ? QrFile.Code : "";
                        // For a file the password box cannot be typed into; the link branch below
                        // enables it.
                        textboxPassword.IsEnabled = false;
                        // GetExpireIndex rounds the stored seconds up to the nearest choice; for
                        // example, 10800 (three hours) lands on index 2, which is four hours.
                        comboBoxExpires.SelectedIndex = GetExpireIndex(QrFile.Duration);
                        RefreshLogo(QrFile.Name, 0);
                    }
                    break;
                case 1:
                    {
                        gridPassword.Height = new GridLength(42);
                        gridExpire.Height = new GridLength(0);
                        textboxResource.Text = QrFile.Url;
                        textboxRemark.Text = QrFile.Remark;
                        checkBoxEnable.IsChecked = QrFile.Share;
                        checkBoxPassword.IsChecked = QrFile.Password;
                        textboxPassword.Text = QrFile.Password ? QrFile.Code : "";
                        textboxPassword.IsEnabled = true;
                        comboBoxExpires.SelectedIndex = GetExpireIndex(QrFile.Duration);
                        // Only the QrFile setter passes true. Assigning a link record therefore
                        // starts a page fetch through TryFavicon, which also stores Type and Url
                        // and calls ConfigUpdate(true).
                        if (favicon)
                        {
                            //读取favicon
                            System.Diagnostics.Trace.WriteLine(string.Format("尝试获取连接Icon: {0}", textboxResource.Text));
                            this.TryFavicon(QrFile.Url);
                        }
                    }
                    break;
                case 2:
                    {
                        gridPassword.Height = new GridLength(0);
                        gridExpire.Height = new GridLength(0);
                        textboxResource.Text = QrFile.Name;
                        textboxRemark.Text = QrFile.Remark;
                        checkBoxEnable.IsChecked = QrFile.Share;
                        checkBoxPassword.IsChecked = false;
                        textboxPassword.Text = "";
                        textboxPassword.IsEnabled = false;
                        comboBoxExpires.SelectedIndex = GetExpireIndex(QrFile.Duration);
                        // RefreshLogo on the next line overwrites this image in both of its cases.
                        textboxResource.Logo = new BitmapImage(new Uri(StaticMethods.GetImageResourceUri("ShareQrCode.png"), UriKind.RelativeOrAbsolute)); ;
                        // A non-empty Url picks kind 3 and the QR image; a null or empty Url picks
                        // kind 2 and the plain image.
                        RefreshLogo(QrFile.Name, QrFile.Url != null && QrFile.Url.Length > 0 ? 3 : 2);
                        //二维码专属logo
                        QrFile.LogoImage = GetQrCodeLogo(QrFile.Url);
                    }
                    break;
            }
            textboxResource.TextChanged += OnResourceChanged;
            textboxRemark.TextChanged += OnRemarkChanged;
            textboxPassword.TextChanged += OnPasswordTextChanged;
            checkBoxEnable.Checked += OnShareChecked;
            checkBoxEnable.Unchecked += OnShareChecked;
            checkBoxPassword.Checked += OnPasswordChecked;
            checkBoxPassword.Unchecked += OnPasswordChecked;
            comboBoxExpires.DropDownClosed += OnExpiresDropDownClosed;
        }

        /// <summary>
        /// When the record reports itself empty, it is replaced through the QrFile setter by a
        /// fresh record with the same index, and then the fields are cleared. Returns whether that
        /// happened.
        /// </summary>
        internal bool IsEmpty()
        {
            if (QrFile.IsEmpty())
            {
                QrFile = new CloudFile(QrFile.Index);
                SetEmpty();
                return true;
            }
            return false;
        }


        /// <summary>
        /// Turns the expiry choice into seconds. Any index outside 0 to 7, including -1 when
        /// nothing is selected, falls back to the one-day default of 86400 set before the switch.
        /// </summary>
        private uint GetExpireDuration()
        {
            uint duration = 1 * 24 * 3600;
            switch (comboBoxExpires.SelectedIndex)
            {
                case 0:
                    duration = 1 * 3600;
                    break;
                case 1:
                    duration = 2 * 3600;
                    break;
                case 2:
                    duration = 4 * 3600;
                    break;
                case 3:
                    duration = 8 * 3600;
                    break;
                case 4:
                    duration = 1 * 24 * 3600;
                    break;
                case 5:
                    duration = 2 * 24 * 3600;
                    break;
                case 6:
                    duration = 4 * 24 * 3600;
                    break;
                case 7:
                    duration = 7 * 24 * 3600;
                    break;
            }
            return duration;
        }

        /// <summary>
        /// Inverse of GetExpireDuration: it picks the first option at least as long as the given
        /// duration. 0 maps to index 0 and anything above four days maps to index 7, so a five-day
        /// record shows as seven days and is saved back as 604800 by the next ConfigUpdate that
        /// writes.
        /// </summary>
        private int GetExpireIndex(uint duration)
        {
            if (duration <= 1 * 3600)
                return 0;
            else if (duration <= 2 * 3600)
                return 1;
            else if (duration <= 4 * 3600)
                return 2;
            else if (duration <= 8 * 3600)
                return 3;
            else if (duration <= 1 * 24 * 3600)
                return 4;
            else if (duration <= 2 * 24 * 3600)
                return 5;
            else if (duration <= 4 * 24 * 3600)
                return 6;
            else
                return 7;
        }

        /// <summary>
        /// Sets the row height from FoldMore. Collapsed is the 52-unit header only; expanded adds
        /// the remark, password and expiry row heights, which Refresh sets to 42 or 0, so a link
        /// row expands to 52 plus the remark height plus 42.
        /// </summary>
        private void Fold()
        {
            if (FoldMore)
            {
                buttonMoreIcon.Content = "\uE8C4";
                Height = 52;
            }
            else
            {
                buttonMoreIcon.Content = "\uE8C5";
                // The height is computed only here, so grid heights that Refresh changes later
                // show only after the next Fold.
                Height = 52 + gridRemark.Height.Value + gridPassword.Height.Value + gridExpire.Height.Value;
            }
        }

        /// <summary>
        /// Shows or hides the progress indicator inside the resource box. UploadFile calls it with
        /// true and the current percent while sending, and with false and 0 when finished or
        /// failed.
        /// </summary>
        internal void WaitingUpdate(bool enable, int percent)
        {
            if (!enable)
            {
                textboxResource.WaitingVisibility = Visibility.Hidden;
                textboxResource.WaitingPercent = percent;
                textboxResource.WaitingWidth = 1;
            }
            else
            {
                textboxResource.WaitingVisibility = Visibility.Visible;
                textboxResource.WaitingPercent = percent;
                textboxResource.WaitingWidth = 24;
            }
        }

        private void buttonMoreClick(object sender, RoutedEventArgs e)
        {
            // Toggles between collapsed and expanded and applies the new height at once.
            FoldMore = !FoldMore;
            Fold();
        }

        /// <summary>
        /// IsChecked is null only when the box is in its indeterminate state; nothing is sent then.
        /// </summary>
        private void OnShareChecked(object sender, RoutedEventArgs e)
        {
            if (checkBoxEnable.IsChecked != null)
            {
                ConfigUpdate(false);
            }

        }

        /// <summary>
        /// Every keystroke in the remark calls ConfigUpdate, which saves and sends only when a
        /// compared field differs from the record.
        /// </summary>
        private void OnRemarkChanged(object sender, TextChangedEventArgs e)
        {
            ConfigUpdate(false);
        }

        private void OnPasswordChecked(object sender, RoutedEventArgs e)
        {
            ConfigUpdate(false);
        }

        private void OnResourceChanged(object sender, TextChangedEventArgs e)
        {
            if (textboxResource.Text.StartsWith("https://") || textboxResource.Text.StartsWith("http://"))
            {
                int diff = textboxResource.Text.Length - url.Length;
                ulong timestamp = StaticMethods.GetTimeStamp(false);
                if (diff >= 5 || timestamp - changeTimestamp > 5)
                {
                    // url and changeTimestamp are updated before the request is made, so the next
                    // keystrokes are measured from this lookup.
                    url = textboxResource.Text;
                    changeTimestamp = timestamp;
                    System.Diagnostics.Trace.WriteLine(string.Format("尝试获取连接Icon: {0}", textboxResource.Text));
                    this.TryFavicon(textboxResource.Text);
                }
            }
        }

        /// <summary>
        /// Copies the password checkbox into the record before calling ConfigUpdate. Since the
        /// record now matches the box, ConfigUpdate sends only when another compared field differs.
        /// </summary>
        private void OnPasswordChanged(object sender, TextChangedEventArgs e)
        {
            if (checkBoxPassword.IsChecked != null)
            {
                bool enable = checkBoxPassword.IsChecked.Value;
                QrFile.Password = enable;
                ConfigUpdate(false);
            }
        }

        /// <summary>
        /// Only a code of exactly four characters is copied into the record and sent; shorter or
        /// longer text leaves the record's code as it was. Because Code is set first, ConfigUpdate
        /// sees no code change and sends only when another field differs.
        /// </summary>
        private void OnPasswordTextChanged(object sender, TextChangedEventArgs e)
        {
            if (textboxPassword.Text.Length == 4)
            {
                QrFile.Code = textboxPassword.Text;
                ConfigUpdate(false);
            }
        }

        /// <summary>
        /// Only a close with the pointer over the box counts as a choice; closing it with the
        /// pointer elsewhere sends nothing.
        /// </summary>
        private void OnExpiresDropDownClosed(object sender, EventArgs e)
        {
            var box = sender as ComboBox;
            if (box.IsMouseOver == false)
                return;
            ConfigUpdate(false);
        }

        /// <summary>
        /// Builds a 64-bit content key by taking MD5 over the UTF-8 bytes of Vender + DeviceId
        /// followed by every byte of the file, then keeping the first eight digest bytes as a
        /// big-endian number.
        /// </summary>
        private ulong GetHash(string path)
        {
            string venderDevice = Vender + DeviceId;
            byte[] deviceBytes = System.Text.Encoding.UTF8.GetBytes(venderDevice);
            // ReadAllBytes loads the whole file into memory at once; both callers refuse files of
            // 16 MiB or more before calling here.
            byte[] fileBytes = System.IO.File.ReadAllBytes(path);
            byte[] hashSource = new byte[deviceBytes.Length + fileBytes.Length];
            deviceBytes.CopyTo(hashSource, 0);
            fileBytes.CopyTo(hashSource, deviceBytes.Length);
            MD5 md5 = MD5.Create();
            byte[] result = md5.ComputeHash(hashSource);
            // The 16 hex digits are parsed in base 16, so a digest starting 01 23 45 67 89 AB CD
            // EF gives 0x0123456789ABCDEF and the last eight digest bytes are dropped.
            return Convert.ToUInt64("0x" + BitConverter.ToString(result).Replace("-", "").Substring(0, 16), 16);
        }

        /// <summary>
        /// Builds the Authorization header value: a query-style string of single-letter keys in
        /// alphabetical order, signed with HMAC-SHA1. It is returned as Base64 of the 20-byte
        /// signature followed by the plain parameter bytes, so the first 20 decoded bytes are the
        /// signature and the rest is the exact string it covers.
        /// </summary>
        private string GetAuthorization(uint type, uint filesize, ulong hash)
        {
            string language = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            // Both boxes must hold true or false here, because .Value on a null IsChecked throws
            // InvalidOperationException.
            bool passwordEnable = checkBoxPassword.IsChecked.Value;
            bool shareEnable = checkBoxEnable.IsChecked.Value;
            // e is the expiry in seconds taken from the current combo choice, not from the record.
            uint duration = GetExpireDuration();
            // a is one draw from a Random seeded with the current timestamp cast to int.
            int number = new Random((int)StaticMethods.GetTimeStamp(false)).Next(0, int.MaxValue);
            // For type 0, a 2048-byte file and fileId 3, the string contains "&b=0&c=2048" and
            // "&i=3"; the hash goes out in decimal as h, and t is the clock read again.
            string szParams = "a=" + number.ToString() + "&b=" + type.ToString() + "&c=" + filesize.ToString() + "&d=" + DeviceId + "&e=" + duration.ToString() + "&h=" + hash.ToString() + "&i=" + fileId.ToString() + "&l=" + language + "&m=" + Model + "&p=" + (passwordEnable ? "1" : "0") + "&s=" + (shareEnable ? "1" : "0") + "&t=" + StaticMethods.GetTimeStamp(false).ToString() + "&v=" + Vender;
            StringBuilder sbKey = new StringBuilder();
            sbKey.Append("UPLOAD_SIGNING_KEY_PLACEHOLDER");
            //HMACSHA1
            HMACSHA1 hmacsha1 = new HMACSHA1();
            hmacsha1.Key = Encoding.UTF8.GetBytes(sbKey.ToString());
            byte[] pBufferMessage = Encoding.UTF8.GetBytes(szParams);
            // The signature covers exactly the UTF-8 bytes of szParams, and those same bytes are
            // appended after it.
            byte[] pBufferSignature = hmacsha1.ComputeHash(pBufferMessage);
            byte[] dataToBase64 = new byte[pBufferMessage.Length + pBufferSignature.Length];
            pBufferSignature.CopyTo(dataToBase64, 0);
            pBufferMessage.CopyTo(dataToBase64, pBufferSignature.Length);
            return System.Convert.ToBase64String(dataToBase64);
        }

        /// <summary>
        /// Creates the row's single cookie container on first call and returns that same instance
        /// on every later call.
        /// </summary>
        private CookieContainer InitCookies()
        {
            if (Cookies == null)   //用来保存cookie值
                Cookies = new CookieContainer();
            return Cookies;
        }

        /// <summary>
        /// Asks the upload endpoint, with a GET that carries the signed header, for a stored record
        /// matching these parameters. Returns the parsed record on a 200 reply and null on any
        /// other outcome, including a timeout after three seconds; exceptions are only traced.
        /// </summary>
        private CloudFile CacheHit(string authorization)
        {
            CloudFile ret = null;
            try
            {
                // r is a random query value, so each request URL differs from the previous one.
                int number = new Random().Next(0, int.MaxValue);
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(this.uploadUrl + string.Format("/{0}?r={1}", DeviceId, number));
                ServicePoint sPoint = request.ServicePoint;
                // Get ServicePoint instance of the current HttpWebRequest instance
                Type type = sPoint.GetType();
                // Sets a non-public ServicePoint member through reflection before each request,
                // where the runtime has it; where it is not found, prop is null and nothing is set.
                PropertyInfo prop = type.GetProperty("HttpBehaviour", BindingFlags.NonPublic | BindingFlags.Instance);
                prop?.SetValue(sPoint, (byte)0, null);
                request.Method = "GET";
                request.Timeout = 3000;
                request.KeepAlive = true;
                // With Expect100Continue false, the request goes out without waiting for a 100
                // Continue reply.
                request.ServicePoint.Expect100Continue = false;
                request.CookieContainer = InitCookies();
                request.Referer = this.uploadUrl;
                // This header carries the hash and size from GetAuthorization, which are the only
                // file-specific data in the request.
                request.Headers["Authorization"] = authorization;
                request.KeepAlive = true;
                request.ProtocolVersion = HttpVersion.Version11;
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The body is read as UTF-8 text and turned back into bytes for
                    // DataContractJsonSerializer, which reads the CloudFile data members from the
                    // JSON.
                    string content = (new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8)).ReadToEnd();
                    byte[] contentBytes = Encoding.UTF8.GetBytes(content);
                    DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(CloudFile));
                    ret = (CloudFile)jsonSerializer.ReadObject(new MemoryStream(contentBytes));
                }
                response.Close();

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("上传文件检查异常: {0}", ex.ToString()));
            }
            return ret;
        }

        /// <summary>
        /// Looks the extension up under HKEY_CLASSES_ROOT and returns its Content Type value, or
        /// application/octet-stream when the key or the value is missing. The extension is
        /// lower-cased first, so "Doc.PDF" looks up ".pdf".
        /// </summary>
        private static string GetMimeMapping(string fileName)
        {
            const string DEFAULT_CONTENT_TYPE = "application/octet-stream";
            var fileEx = System.IO.Path.GetExtension(fileName).ToLower();
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(fileEx);
            if (regKey != null && regKey.GetValue("Content Type") != null)
            {
                return regKey.GetValue("Content Type").ToString();
            }
            else
            {
                return DEFAULT_CONTENT_TYPE;
            }
        }

        /// <summary>
        /// Runs on a worker thread started by FileShare or ImageShare with five strings: form field
        /// name ("file" or "qrcode"), target URL, local path, Authorization value and remark. It
        /// streams a multipart/form-data POST, reports progress through the Dispatcher, parses the
        /// JSON reply into a CloudFile and hands the result to the UI thread.
        /// </summary>
        private void UploadFile(object param)
        {
            string[] paramValue = (string[])param;
            string type = paramValue[0];
            string url = paramValue[1];
            string filename = paramValue[2];
            string authorization = paramValue[3];
            string remark = paramValue[4];

            string newLine = "\r\n";
            // The boundary is a run of dashes plus the current tick count in hex, so it changes
            // with each upload. Each part opens with CRLF, "--", the boundary and CRLF, and the
            // body ends with the same line plus a trailing "--".
            string boundary = "---------------------------" + System.DateTime.Now.Ticks.ToString("x");
            byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes(newLine + "--" + boundary + newLine);
            byte[] endBoundaryBytes = System.Text.Encoding.ASCII.GetBytes(newLine + "--" + boundary + "--" + newLine);
            CloudFile ret = null;
            // percent is captured by the progress actions queued below, and each of them reads the
            // value it holds when the action runs on the UI thread.
            long percent = 0;
            try
            {

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                ServicePoint sPoint = request.ServicePoint;
                // Get ServicePoint instance of the current HttpWebRequest instance
                Type pointType = sPoint.GetType();
                PropertyInfo prop = pointType.GetProperty("HttpBehaviour", BindingFlags.NonPublic | BindingFlags.Instance);
                prop?.SetValue(sPoint, (byte)0, null);

                var mime = GetMimeMapping(filename);
                request.Method = "POST";
                request.KeepAlive = true;
                request.ServicePoint.Expect100Continue = false;
                request.CookieContainer = InitCookies();
                request.Referer = this.uploadUrl;
                request.Headers["Authorization"] = authorization;
                request.KeepAlive = true;
                // The boundary named in this header must be the same string that separates the
                // parts written below.
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.ProtocolVersion = HttpVersion.Version11;
                using (Stream stream = request.GetRequestStream())
                {
                    // The remark part is written only when it is non-empty; it comes before the
                    // file part and is sent as UTF-8 text.
                    if (remark.Length > 0)
                    {
                        stream.Write(boundaryBytes, 0, boundaryBytes.Length);
                        string remarkHeaderTemplate = "Content-Disposition: form-data; name=\"remark\"" + newLine + "Content-Type: text/plain; charset=UTF-8" + newLine + newLine;
                        var remarkHeader = System.Text.Encoding.UTF8.GetBytes(remarkHeaderTemplate);
                        stream.Write(remarkHeader, 0, remarkHeader.Length);
                        var remarkBytes = System.Text.Encoding.UTF8.GetBytes(remark);
                        stream.Write(remarkBytes, 0, remarkBytes.Length);
                    }
                    stream.Write(boundaryBytes, 0, boundaryBytes.Length);
                    // The file part's field name is the type string, and its filename is the bare
                    // name without folders.
                    string filenameHeaderTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"" + newLine + "Content-Type: {2}" + newLine + newLine;
                    var filenameHeader = String.Format(filenameHeaderTemplate, type, System.IO.Path.GetFileName(filename), mime);
                    byte[] filenameHeaderBytes = System.Text.Encoding.UTF8.GetBytes(filenameHeader);
                    stream.Write(filenameHeaderBytes, 0, filenameHeaderBytes.Length);

                    // The file is copied in 16 KiB blocks straight into the request stream.
                    // OnOpenClick turns away empty files, so totalSize below is never zero for
                    // files picked there.
                    byte[] buffer = new byte[16384];
                    int bytesRead = 0;
                    using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                    {
                        long totalSize = fileStream.Length;
                        long currentSize = 0;
                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            currentSize += bytesRead;
                            stream.Write(buffer, 0, bytesRead);
                            // For a 40000-byte file, the reads of 16384, 16384 and 7232 bytes give
                            // 40, 81 and 100.
                            percent = currentSize * 100 / totalSize;
                            // Each block queues a UI update without waiting for it, so the upload
                            // does not pause for the UI thread.
                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                this.WaitingUpdate(true, (int)percent);
                            }));
                        }

                    }

                    // The closing boundary ends the multipart body after the file bytes.
                    stream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                    stream.Flush();

                    percent = 100;
                }

                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // The JSON reply is traced in full and then parsed; any status other than 200
                // leaves ret null.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string content = (new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8)).ReadToEnd();
                    byte[] contentBytes = Encoding.UTF8.GetBytes(content);
                    System.Diagnostics.Trace.WriteLine(string.Format("文件上传返回: {0}", content));
                    DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(CloudFile));
                    ret = (CloudFile)jsonSerializer.ReadObject(new MemoryStream(contentBytes));
                }
                response.Close();
            }
            catch (Exception ex)
            {
                // Any failure while sending or reading, including an error status thrown by
                // GetResponse, lands here and leaves ret null.
                System.Diagnostics.Trace.WriteLine(string.Format("上传文件错误: {0}", ex.ToString()));
            }
            // A reply without a Url is treated like no reply at all and goes to the error branch
            // below.
            if (ret != null && ret.Url != null)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("文件上传完成，下载地址: {0}", ret.Url));
                if (ret.Code != null && ret.Code.Length > 0)
                {
                    System.Diagnostics.Trace.WriteLine("下载密码已设置");
                }
                // All record and control changes are moved to the UI thread; ret, type and
                // filename are captured from this worker.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (type == "file")
                    {
                        // For a file, the server's record replaces the row's record through the
                        // QrFile setter, which takes fileId from its Index. ConfigUpdate(false)
                        // then saves and sends only if the control values differ from that record.
                        QrFile = ret;
                        ConfigUpdate(false);
                        WaitingUpdate(false, 0);
                        MsgWnd.Show(null, "MessageTitleInfo", "ShareFileSuccess", MSG_ICON_TYPE.MSG_ICON_OK);
                    }
                    else if (type == "qrcode")
                    {
                        // A QR upload succeeds only when the reply's Error is 0. The current
                        // record is then changed in place to Type 2 with the returned Url instead
                        // of being replaced.
                        if (ret.Error == 0)
                        {
                            //修改二维码信息
                            QrFile.Type = 2;
                            QrFile.Name = System.IO.Path.GetFileName(filename);
                            QrFile.Url = ret.Url;
                            QrFile.LogoImage = GetQrCodeLogo(ret.Url);
                            // force is needed because Type, Name and Url are not among the fields
                            // ConfigUpdate compares, so an unforced call could skip the save.
                            ConfigUpdate(true);
                            // Refresh(false) redraws the row as an image share without starting a
                            // favicon lookup.
                            Refresh(false);
                            WaitingUpdate(false, 0);
                            MsgWnd.Show(null, "MessageTitleInfo", "ShareQrCodeSuccess", MSG_ICON_TYPE.MSG_ICON_OK);

                        }
                        else
                        {
                            WaitingUpdate(false, 0);
                            MsgWnd.Show(null, "MessageTitleError", "ShareQrCodeError", MSG_ICON_TYPE.MSG_ICON_ERROR);
                        }
                    }
                }));
            }
            else
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    MsgWnd.Show(null, "MessageTitleError", "ShareFileError", MSG_ICON_TYPE.MSG_ICON_ERROR);
                    WaitingUpdate(false, 0);
                    // On failure a ticked share box is cleared along with the resource text. These
                    // edits run with the handlers attached, so the untick reaches ConfigUpdate.
                    if (checkBoxEnable.IsChecked == true)
                    {
                        checkBoxEnable.IsChecked = false;
                        textboxResource.Text = "";
                    }
                }));

            }

        }


        /// <summary>
        /// Entry point for choosing a local file. It rejects empty files and files over 16 MiB
        /// (16777216 bytes), fills the resource and remark boxes, and then sends images to
        /// ImageShare and everything else to FileShare.
        /// </summary>
        private void OnOpenClick(object sender, RoutedEventArgs e)
        {
            string filter = "演示文件(*.ppt;*.pptx;*.doc;*.docx;*.xls;*.xlsx)|*.ppt;*.pptx;*.doc;*.docx;*.xls;*.xlsx;*.pdf|二维码图片(*.jpg;*.png;*.jpeg;*.bmp)|*.jpg;*.png;*.jpeg;*.bmp|文本文档(*.txt;*.pdf;*.doc;*.wps;*.rtf)|*.txt;*.pdf;*.doc;*.wps;*.rtf|压缩文档(*.zip;*.rar;*.gz;*.bz2)|*.zip;*.rar;*.gz;*.bz2|所有文件(*.*)|*.*";
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Multiselect = false;
            fileDialog.DefaultExt = ".pptx";
            fileDialog.Filter = filter;
            if (fileDialog.ShowDialog() == false)
                return;
            FileInfo finfo = new FileInfo(fileDialog.FileName);
            if (finfo.Length == 0)
            {
                MsgWnd.Show(null, "MessageTitleWarning", "ShareFileEmpty", MSG_ICON_TYPE.MSG_ICON_WARNING);
                System.Diagnostics.Trace.WriteLine(string.Format("文件大小为空: {0}", fileDialog.FileName));
                return;
            }
            if (finfo.Length > 16 * 1024 * 1024)
            {
                MsgWnd.Show(null, "MessageTitleWarning", "ShareFileTooLarge", MSG_ICON_TYPE.MSG_ICON_WARNING);
                System.Diagnostics.Trace.WriteLine(string.Format("文件超过允许大小: {0}", fileDialog.FileName));
                return;
            }
            var filename = fileDialog.FileName;
            // The extension check ignores case, so a name such as "A.PNG" is recognised as a QR
            // image too.
            var lowerName = filename.ToLower();
            if (lowerName.EndsWith(".png") || lowerName.EndsWith(".bmp") || lowerName.EndsWith(".jpg") || lowerName.EndsWith(".jpeg"))
            {
                // Writing the path fires OnResourceChanged, which ignores it because it does not
                // start with http. Writing the remark fires OnRemarkChanged, which calls
                // ConfigUpdate with the record as it was.
                textboxResource.Text = filename;
                textboxRemark.Text = System.IO.Path.GetFileNameWithoutExtension(filename);
                ImageShare(filename);
                // RefreshLogo runs whether ImageShare started an upload or returned early after a
                // warning.
                RefreshLogo(filename, 2);
            }
            else
            {
                textboxResource.Text = filename;
                textboxRemark.Text = System.IO.Path.GetFileNameWithoutExtension(filename);
                // On a cache hit, FileShare has already set the record on this thread; RefreshLogo
                // then shows the local file's system icon.
                FileShare(filename);
                RefreshLogo(filename, 0);
            }
        }

        /// <summary>
        /// Checks that the file decodes as an image and is below 16 MiB, signs type 2 parameters,
        /// and starts UploadFile on a new thread against recognizeUrl with the "qrcode" field name.
        /// Unlike FileShare, it does no cache check.
        /// </summary>
        private void ImageShare(string filename)
        {
            try
            {
                // Loading the file with System.Drawing only proves that it decodes as an image.
                // The loaded image is released at once.
                System.Drawing.Image.FromFile(filename).Dispose();
            }
            catch (Exception ex)
            {
                MsgWnd.Show(null, "MessageTitleWarning", "ShareInvalidImage", MSG_ICON_TYPE.MSG_ICON_WARNING);
                System.Diagnostics.Trace.WriteLine(string.Format("非图片文件: {0}", ex.Message));
                return;
            }
            var finfo = new FileInfo(filename);
            if (finfo.Length >= 16 * 1024 * 1024)
            {
                MsgWnd.Show(null, "MessageTitleWarning", "ShareFileTooLarge", MSG_ICON_TYPE.MSG_ICON_WARNING);
                System.Diagnostics.Trace.WriteLine(string.Format("文件超过允许大小: {0}", filename));
                return;
            }
            //计算文件hash
            var hash = GetHash(filename);
            //计算文件大小
            uint filesize = (uint)finfo.Length;
            //计算authorization
            var uploadAuthorization = GetAuthorization(2, filesize, hash);
            // The remark is read here on the UI thread and passed as a string, because WPF
            // controls cannot be read from the worker thread.
            string[] param = new string[5] { "qrcode", recognizeUrl, filename, uploadAuthorization, textboxRemark.Text };
            // A new Thread is a foreground thread by default, so an upload in progress keeps the
            // process running until it ends.
            Thread thread = new Thread(new ParameterizedThreadStart(UploadFile));
            thread.Start(param);

        }

        /// <summary>
        /// Checks that the file exists and its size, signs type 0 parameters, and then calls
        /// CacheHit synchronously on the UI thread, which can wait up to its three-second timeout
        /// before falling back to a threaded UploadFile.
        /// </summary>
        private void FileShare(string filename)
        {
            if (File.Exists(filename) == false)
            {
                MsgWnd.Show(null, "MessageTitleWarning", "ShareFileNotExist", MSG_ICON_TYPE.MSG_ICON_WARNING);
                System.Diagnostics.Trace.WriteLine(string.Format("文件不存在: {0}", filename));
                return;
            }
            var finfo = new FileInfo(filename);
            // Both this method and ImageShare use >=, so a file of exactly 16777216 bytes, which
            // passes OnOpenClick's > test, is refused here.
            if (finfo.Length >= 16 * 1024 * 1024)
            {
                MsgWnd.Show(null, "MessageTitleWarning", "ShareFileTooLarge", MSG_ICON_TYPE.MSG_ICON_WARNING);
                System.Diagnostics.Trace.WriteLine(string.Format("文件超过允许大小: {0}", filename));
                return;
            }
            //计算文件hash
            var hash = GetHash(filename);
            //计算文件大小
            uint filesize = (uint)finfo.Length;
            //计算authorization
            var uploadAuthorization = GetAuthorization(0, filesize, hash);
            //缓存命中，及时返回结果
            var cloudFile = CacheHit(uploadAuthorization);
            // On a cache hit no upload takes place: the returned record fills the row and is saved
            // to its local slot.
            if (cloudFile != null && cloudFile.Url != null)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("文件极速上传返回: {0}", cloudFile.GetContent()));
                System.Diagnostics.Trace.WriteLine(string.Format("文件完成极速上传，下载地址: {0}", cloudFile.Url));
                if (cloudFile.Code != null && cloudFile.Code.Length > 0)
                {
                    System.Diagnostics.Trace.WriteLine("下载密码已设置");
                }
                // This is the only place in this file that sets IsEnabled on the share box.
                checkBoxEnable.IsEnabled = true; //相信快传，比较快；
                // When the returned Index is nonzero, the setter updates fileId before SetQrFile
                // uses it, so the record is saved under the server's slot.
                QrFile = cloudFile;
                LocalConfig.SetQrFile(fileId, cloudFile);
                WaitingUpdate(false, 0);
                MsgWnd.Show(null, "MessageTitleInfo", "ShareFileSuccess", MSG_ICON_TYPE.MSG_ICON_OK);

            }
            else
            {
                //客户端上传文件
                string[] param = new string[5] { "file", uploadUrl, filename, uploadAuthorization, textboxRemark.Text };
                Thread thread = new Thread(new ParameterizedThreadStart(UploadFile));
                thread.Start(param);
            }
        }


        /// <summary>
        /// Maps a returned QR URL to a bundled logo by case-sensitive substring tests run in order,
        /// returning null when none match. The first match wins, so a URL containing several of the
        /// substrings gets the logo of the earliest test.
        /// </summary>
        private BitmapImage GetQrCodeLogo(string url)
        {
            //u.wechat.com是一个独立的短链域名
            //小程序http://weixin.qq.com/q/开头的，（兼容旧版终端二维码）
            //微信支付wxp://开头的付款码，https://wx.tenpay.com/f?t=
            //   https://wx.tenpay.com/f/
            //支付宝收款二维码：https://qr.alipay.com/
            if (url.Contains("u.wechat.com"))
            {
                return new BitmapImage(new Uri(StaticMethods.GetResourceQrLogoUri("Wechat.png"), UriKind.RelativeOrAbsolute));
            }
            else if (url.StartsWith("wxp:") || url.Contains("wx.tenpay.com"))
            {
                return new BitmapImage(new Uri(StaticMethods.GetResourceQrLogoUri("WechatPay.png"), UriKind.RelativeOrAbsolute));
            }
            else if (url.Contains("weixin.qq.com"))
            {
                return new BitmapImage(new Uri(StaticMethods.GetResourceQrLogoUri("WechatMP.png"), UriKind.RelativeOrAbsolute));
            }
            else if (url.Contains("qr.alipay.com"))
            {
                return new BitmapImage(new Uri(StaticMethods.GetResourceQrLogoUri("Alipay.png"), UriKind.RelativeOrAbsolute));
            }
            else if (url.Contains("weibo.cn"))
            {
                return new BitmapImage(new Uri(StaticMethods.GetResourceQrLogoUri("Weibo.png"), UriKind.RelativeOrAbsolute));
            }
            else if (url.Contains("douyin.com") || url.Contains("amemv.com"))
            {
                return new BitmapImage(new Uri(StaticMethods.GetResourceQrLogoUri("Tiktok.png"), UriKind.RelativeOrAbsolute));
            }
            return null;
        }


        /// <summary>
        /// Downloads an icon URL asynchronously and, on a 200 reply, decodes the bytes into a
        /// frozen BitmapImage that is applied to Logo, the resource box and the record on the UI
        /// thread. A protocol-relative "//host/path" gets an http: scheme first, and failures are
        /// only traced, so the previous icon stays.
        /// </summary>
        private void GetFavicon(string url)
        {
            if (url.StartsWith("//"))
            {
                url = "http:" + url;
            }
            System.Diagnostics.Trace.WriteLine(string.Format("获取网址图标: {0}", url));
            try
            {
                var request = (HttpWebRequest)HttpWebRequest.Create(url);
                ServicePoint sPoint = request.ServicePoint;
                // Get ServicePoint instance of the current HttpWebRequest instance
                Type type = sPoint.GetType();
                PropertyInfo prop = type.GetProperty("HttpBehaviour", BindingFlags.NonPublic | BindingFlags.Instance);
                prop?.SetValue(sPoint, (byte)0, null);
                request.Method = "GET";
                request.Timeout = 3000;
                request.KeepAlive = true;
                request.ServicePoint.Expect100Continue = false;
                request.CookieContainer = InitCookies();
                request.Referer = this.uploadUrl;
                request.KeepAlive = true;
                request.ProtocolVersion = HttpVersion.Version11;

                // The request is passed as the async state, and the callback takes it back from
                // AsyncState to end the call.
                request.BeginGetResponse(new AsyncCallback((asyncResult) =>
                {
                    try
                    {
                        using HttpWebResponse response = (HttpWebResponse)(asyncResult.AsyncState as HttpWebRequest).EndGetResponse(asyncResult);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            //字节
                            MemoryStream memoryStream;
                            //流下载获取真实图像内容
                            using (var stream = response.GetResponseStream())
                            {
                                // The body is copied into a MemoryStream so that the image can be
                                // decoded after the response stream has been closed.
                                memoryStream = new MemoryStream();
                                byte[] buff = new byte[1024];
                                int ret = 0;
                                do
                                {
                                    if (response != null)
                                        ret = stream.Read(buff, 0, buff.Length);
                                    memoryStream.Write(buff, 0, ret);
                                } while (ret > 0);
                            }
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            // Writing left the position at the end, so the stream is rewound
                            // before it becomes the image source.
                            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                            image.StreamSource = memoryStream;
                            image.EndInit();
                            // Freezing lets the UI thread use an image that was built on the
                            // callback thread.
                            image.Freeze();
                            // Invoke waits until the UI thread has applied the image.
                            this.Dispatcher.Invoke((System.Action)(() =>
                            {
                                this.Logo = image;
                                this.textboxResource.Logo = image;
                                this.QrFile.LogoImage = image;
                            }));
                        }
                        response.Close();
                    }
                    catch (WebException ex)
                    {
                        // A WebException that carries a response means the server answered with an
                        // error status, which is traced as a number; without a response, the
                        // exception itself is traced.
                        if ((HttpWebResponse)ex.Response != null)
                        {
                            int status = (int)((HttpWebResponse)ex.Response).StatusCode;
                            System.Diagnostics.Trace.WriteLine(string.Format("获取网址图标返回: {0}", status));
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format("获取网址图标异常: {0}", ex.ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("获取网址图标异常: {0}", ex.ToString()));
                    }
                }), request);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("获取网址图标异常: {0}", ex.ToString()));
            }
        }


        /// <summary>
        /// Handles a link. It returns at once if the text is not a valid absolute URI; otherwise it
        /// marks the record as a link share, forces ConfigUpdate and fetches the page
        /// asynchronously. From an HTML reply it takes the first shortcut-icon or icon link, the
        /// title and any pwd query value, and when no icon link is found for any reason it falls
        /// back to /favicon.ico on the same scheme and host.
        /// </summary>
        private void TryFavicon(string url)
        {
            //非法HTTP请求返回
            Uri urlInfo;
            try
            {
                urlInfo = new Uri(url);
            }
            catch
            {
                return;
            }
            //设置类型
            QrFile.Type = 1;
            // Url comes from the text box rather than from the url argument; for both callers in
            // this file the two hold the same text.
            QrFile.Url = textboxResource.Text;
            // force is true because the compared fields may be unchanged while the record's new
            // Type and Url still need to be saved and sent.
            ConfigUpdate(true);
            try
            {
                var request = (HttpWebRequest)HttpWebRequest.Create(url);
                ServicePoint sPoint = request.ServicePoint;
                // Get ServicePoint instance of the current HttpWebRequest instance
                Type type = sPoint.GetType();
                PropertyInfo prop = type.GetProperty("HttpBehaviour", BindingFlags.NonPublic | BindingFlags.Instance);
                prop?.SetValue(sPoint, (byte)0, null);
                request.Method = "GET";
                request.Timeout = 3000;
                request.KeepAlive = true;
                request.ServicePoint.Expect100Continue = false;
                request.CookieContainer = InitCookies();
                request.Referer = this.uploadUrl;
                request.KeepAlive = true;
                request.ProtocolVersion = HttpVersion.Version11;
                // The callback runs on a thread-pool thread, and every control change inside it
                // goes through Dispatcher.Invoke.
                request.BeginGetResponse(new AsyncCallback((asyncResult) =>
                {
                    bool isFound = false;
                    try
                    {
                        using HttpWebResponse response = (HttpWebResponse)(asyncResult.AsyncState as HttpWebRequest).EndGetResponse(asyncResult);
                        // Only a 200 reply with an HTML content type is scanned; anything else
                        // goes on to the favicon.ico fallback.
                        if (response.StatusCode == HttpStatusCode.OK && response.ContentType.Contains("text/html"))
                        {
                            string content = (new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8)).ReadToEnd();
                            //查找原创图标<link rel="shortcut icon"
                            Regex faviconRegex1 = new Regex("<link\\s+(rel=\"shortcut icon\")\\s.*?(href=.*?)[>|\\s]");
                            // The pattern needs rel right after "<link" and whitespace, with
                            // double quotes, and href later in the same tag. Group 2 runs from
                            // "href=" up to the first >, | or whitespace character, which is not
                            // included.
                            var iconMatch1 = faviconRegex1.Match(content);
                            if (iconMatch1.Success)
                            {
                                // Strips "href=" and the quotes, leaving the raw attribute value,
                                // which is then taken relative to the page.
                                string icon = iconMatch1.Groups[2].Value.Replace("href=", "").Replace("\"", "").Trim();
                                // A root-relative value such as /img/fav.ico resolves against the
                                // page's scheme and host, while a bare name resolves against the
                                // page's folder.
                                GetFavicon(new Uri(urlInfo, icon).AbsoluteUri);
                                isFound = true;
                            }
                            else
                            {
                                //查找原创图标<link rel="icon" 
                                Regex faviconRegex2 = new Regex("<link\\s+(rel=\"icon\")\\s.*?(href=.*?)[>|\\s]");
                                // Tried only when no shortcut-icon tag matched.
                                var iconMatch2 = faviconRegex2.Match(content);
                                if (iconMatch2.Success)
                                {
                                    string icon = iconMatch2.Groups[2].Value.Replace("href=", "").Replace("\"", "").Trim();
                                    GetFavicon(new Uri(urlInfo, icon).AbsoluteUri);
                                    isFound = true;
                                }
                            }
                            //顺道获取网址名称
                            Regex titleRegex = new Regex("<title>(.*?)</title>", RegexOptions.Singleline);
                            // Singleline lets the title span line breaks, and the lazy match takes
                            // the first title element. This runs whether or not an icon was found.
                            var titleMatch = titleRegex.Match(content);
                            if (titleMatch.Success)
                            {
                                string title = titleMatch.Groups[1].Value.Trim();
                                //支持更新UI上的文本内容
                                this.Dispatcher.Invoke((System.Action)(() =>
                                {
                                    // Writing the page title into the remark fires OnRemarkChanged
                                    // and so ConfigUpdate, which can send the new remark.
                                    textboxRemark.Text = title;
                                }));
                            }

                            //顺道访问常规链接地址里面的查询结果，用来获取口令信息，如果存在的话
                            var objParam = HttpUtility.ParseQueryString(urlInfo.Query);
                            // ParseQueryString reads the page URL's own query, not the page
                            // content. A non-empty pwd is written to the password box, which
                            // reaches the record only when it has exactly four characters; ticking
                            // the box calls ConfigUpdate either way.
                            if (objParam != null)
                            {
                                string pwd = objParam["pwd"];
                                if (pwd != null && pwd.Length > 0)
                                {
                                    this.Dispatcher.Invoke((System.Action)(() =>
                                    {
                                        textboxPassword.Text = pwd;
                                        checkBoxPassword.IsChecked = true;
                                    }));
                                }
                            }
                        }
                        response.Close();
                    }
                    catch (WebException ex)
                    {
                        if ((HttpWebResponse)ex.Response != null)
                        {
                            int status = (int)((HttpWebResponse)ex.Response).StatusCode;
                            System.Diagnostics.Trace.WriteLine(string.Format("获取网址图标返回: {0}", status));
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format("获取网址图标异常: {0}", ex.ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("获取网址图标步异常: {0}", ex.ToString()));
                    }

                    // Runs after both success and failure inside the callback, so no matching icon
                    // link, a non-HTML reply and an error response all end in the favicon.ico
                    // fetch.
                    if (isFound == false)
                    {
                        GetFavicon(urlInfo.Scheme + "://" + urlInfo.Host + "/favicon.ico");
                    }
                }), request);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("获取网址图标异常: {0}", ex.ToString()));
                // Reached when creating or starting the page request throws, for instance for a
                // scheme that WebRequest.Create does not support.
                GetFavicon(urlInfo.Scheme + "://" + urlInfo.Host + "/favicon.ico");
            }
        }


        /// <summary>
        /// Copies remark, password flag, code, share flag and expiry from the controls into the
        /// record, saves it with LocalConfig.SetQrFile under fileId, and posts the record's JSON
        /// with a signed header whose hash is 0. On a 200 reply the server's Code is written back
        /// and the app is asked to resync. Without force it returns early for a record with neither
        /// a name nor a URL, and it does nothing when the five compared fields already match.
        /// </summary>
        private void ConfigUpdate(bool force)
        {
            //解决二维码变成空白，导致上网过程中自动修改配置错误的BUG！修改标题
            if (force == false && QrFile.Name.Length == 0 && QrFile.Url.Length == 0)
                return;
            // The control values are read here on the UI thread; the request callbacks below use
            // only uploadBody and the request, and reach the controls through the Dispatcher.
            uint duration = GetExpireDuration();
            //加快读取速度，防止主线程访问checkboxUI控件导致问题
            bool password = checkBoxPassword.IsChecked.Value;
            bool share = checkBoxEnable.IsChecked.Value;
            string remark = textboxRemark.Text;
            string code = textboxPassword.Text;

            //判断值是否与现有二维码一致,一致就不更新
            if (force || (QrFile.Password != checkBoxPassword.IsChecked
                || QrFile.Share != checkBoxEnable.IsChecked
                || QrFile.Duration != duration
                || QrFile.Remark != remark
                || QrFile.Code != code))
            {
                // Changing only the expiry from one hour to two makes Duration differ (3600
                // against 7200), so all five fields are rewritten, saved and sent.
                QrFile.Duration = duration;
                QrFile.Password = password;
                QrFile.Share = share;
                QrFile.Remark = remark;
                QrFile.Code = code;
                // The local save happens before the network call and does not depend on it, so the
                // record is kept even when the server cannot be reached.
                LocalConfig.SetQrFile(fileId, QrFile);
                try
                {
                    // Uses the record's own Type and Size with a hash of 0, so this signed string
                    // differs from an upload's in h.
                    var uploadAuthorization = GetAuthorization(QrFile.Type, QrFile.Size, 0);
                    var uploadData = QrFile.GetContent();
                    byte[] uploadBody = UTF8Encoding.UTF8.GetBytes(uploadData);
                    int number = new Random().Next(0, int.MaxValue);
                    // This local uploadUrl hides the field of the same name; it adds the device
                    // path and a random r query value.
                    string uploadUrl = this.uploadUrl + string.Format("/{0}?r={1}", DeviceId, number);
                    var uploadRequest = (HttpWebRequest)HttpWebRequest.Create(uploadUrl);
                    ServicePoint sPoint = uploadRequest.ServicePoint;
                    // Get ServicePoint instance of the current HttpWebRequest instance
                    Type type = sPoint.GetType();
                    PropertyInfo prop = type.GetProperty("HttpBehaviour", BindingFlags.NonPublic | BindingFlags.Instance);
                    prop?.SetValue(sPoint, (byte)0, null);
                    uploadRequest.Method = "POST";
                    uploadRequest.Timeout = 3000;
                    uploadRequest.KeepAlive = true;
                    uploadRequest.ServicePoint.Expect100Continue = false;
                    uploadRequest.CookieContainer = InitCookies();
                    uploadRequest.Referer = this.uploadUrl;
                    uploadRequest.Headers["Authorization"] = uploadAuthorization;
                    uploadRequest.ContentType = "application/json;charset=UTF-8";
                    // ContentLength must be the UTF-8 byte count written below, not the string
                    // length; the two differ once the JSON holds non-ASCII text.
                    uploadRequest.ContentLength = uploadBody.Length;
                    uploadRequest.KeepAlive = true;
                    uploadRequest.ProtocolVersion = HttpVersion.Version11;

                    // The body is written and the reply read asynchronously, so ConfigUpdate
                    // returns to its caller right after the request is queued.
                    uploadRequest.BeginGetRequestStream(new AsyncCallback((asynReqResult) =>
                    {

                        try
                        {
                            HttpWebRequest httpWebRequest = asynReqResult.AsyncState as HttpWebRequest;
                            System.IO.Stream stream = httpWebRequest.EndGetRequestStream(asynReqResult);
                            stream.Write(uploadBody, 0, uploadBody.Length);
                            stream.Close();
                            // The response is requested only after the whole body has been written
                            // and the stream closed.
                            uploadRequest.BeginGetResponse(new AsyncCallback((asyncRepResult) =>
                            {
                                try
                                {
                                    using HttpWebResponse response = (HttpWebResponse)(asyncRepResult.AsyncState as HttpWebRequest).EndGetResponse(asyncRepResult);
                                    if (response.StatusCode == HttpStatusCode.OK)
                                    {
                                        string content = (new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8)).ReadToEnd();
                                        byte[] contentBytes = Encoding.UTF8.GetBytes(content);
                                        DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(CloudFile));
                                        CloudFile ret = (CloudFile)jsonSerializer.ReadObject(new MemoryStream(contentBytes));
                                        this.Dispatcher.BeginInvoke((Action)(() =>
                                        {
                                            System.Diagnostics.Trace.WriteLine(string.Format("云端配置更新：{0}", ret.GetContent()));

                                            // The code from the reply overwrites both the record
                                            // and the box. Writing the box fires
                                            // OnPasswordTextChanged, which for a four-character
                                            // code calls ConfigUpdate again, and that call sends
                                            // nothing while the other controls are unchanged.
                                            QrFile.Code = ret.Code;
                                            textboxPassword.Text = ret.Code;
                                            //手动同步到其它combobox和下拉菜单里面
                                            var app = (App)App.Current;
                                            // Runs inside the dispatched action on the UI thread,
                                            // after the returned code has been stored.
                                            app.QrSyncNew();

                                        }));
                                    }
                                    response.Close();
                                }
                                catch (WebException ex)
                                {
                                    if ((HttpWebResponse)ex.Response != null)
                                    {
                                        int status = (int)((HttpWebResponse)ex.Response).StatusCode;
                                        System.Diagnostics.Trace.WriteLine(string.Format("云端配置更新返回: {0}", status));
                                    }
                                    else
                                    {
                                        System.Diagnostics.Trace.WriteLine(string.Format("云端配置更新异常: {0}", ex.ToString()));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Trace.WriteLine(string.Format("云端配置更新异常: {0}", ex.ToString()));
                                }
                            }), httpWebRequest);
                        }
                        catch (WebException ex)
                        {
                            // These handlers cover failures while opening or writing the request
                            // stream; the inner handlers cover the reply.
                            if ((HttpWebResponse)ex.Response != null)
                            {
                                int status = (int)((HttpWebResponse)ex.Response).StatusCode;
                                System.Diagnostics.Trace.WriteLine(string.Format("云端配置更新返回: {0}", status));
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine(string.Format("云端配置更新异常: {0}", ex.ToString()));
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format("云端配置更新异常: {0}", ex.ToString()));
                        }
                    }), uploadRequest);
                }
                catch (Exception ex)
                {
                    // Catches failures while signing or building and starting the request; the
                    // local save above has already happened by then.
                    System.Diagnostics.Trace.WriteLine(string.Format("云端配置更新异常: {0}", ex.ToString()));
                }
            }
        }
    }

}
