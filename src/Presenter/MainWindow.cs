/*
 * Drives the settings window for a presentation remote. It fills every caption from localized
 * resources, loads stored LocalConfig values into the controls, and shows or hides tabs and rows
 * according to the device's Feature set. It also shows model, firmware, hardware and battery
 * details as the device reports them, and sends the enabled scene modes to the device as one
 * bitmask. Loading detaches the controls' change handlers first, so that writing stored values
 * into them does not run those handlers. Closing only hides the window, so the same instance can
 * be shown again.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

using Microsoft.Win32;
using RenlaVia.Utils;
using RenlaVia.Device;

namespace Presenter {
public partial class MainWindow : Window, IDisposable {
  /// <summary>
  /// Reads each caption at call time through StaticMethods.GetResource. Each "Enable" label is
  /// chosen from the current LocalConfig flag, so it shows the state as it was when this method
  /// ran, not a later one.
  /// </summary>
  private void
  InitialInternational() {
    titleBrand.Content = StaticMethods.GetResource("TitleVendee");        //品牌
    buttonClose.ToolTip = StaticMethods.GetResource("tooltipTitleClose");//关闭
    buttonHelp.ToolTip = StaticMethods.GetResource("tooltipTitleHelp");//帮助

    tabpageGeneral.Header = StaticMethods.GetResource("TabpageGeneral");  //全局
    tabpageKey.Header = StaticMethods.GetResource("TabpageKey");          //按键
    tabpageShare.Header = StaticMethods.GetResource("TabpageShare");      //分享
    tabpageSupport.Header = StaticMethods.GetResource("TabpageSupport");  //技术
    tabpageAssit.Header = StaticMethods.GetResource("TabpageAssist");     //助手

    labelLaserEnable.Content = LocalConfig.LaserEnable ? StaticMethods.GetResource("LabelLaserEnable") : StaticMethods.GetResource("LabelLaserDisable");
    labelLaserMode.Content = StaticMethods.GetResource("LabelLaserMode");
    labelLaserColor.Content = StaticMethods.GetResource("LabelLaserColor");
    buttonLaserNatural.Content = StaticMethods.GetResource("LabelLaserModeNatural");
    buttonLaserSolid.Content = StaticMethods.GetResource("LabelLaserModeSolid");
    labelLaserScale.Content = StaticMethods.GetResource("LabelLaserScale");



    labelSpotlightEnable.Content = LocalConfig.SpotlightEnable ? StaticMethods.GetResource("LabelSpotlightEnable") : StaticMethods.GetResource("LabelSpotlightDisable");
    labelSpotlightGray.Content = StaticMethods.GetResource("LabelSpotlightGray");
    labelSpotlightScale.Content = StaticMethods.GetResource("LabelSpotlightScale");



    labelMagnifierEnable.Content = LocalConfig.MagnifierEnable ? StaticMethods.GetResource("LabelMagnifierEnable") : StaticMethods.GetResource("LabelMagnifierDisable");
    labelMagnifierMode.Content = StaticMethods.GetResource("LabelMagnifierMode");
    buttonMagnifierNatural.Content = StaticMethods.GetResource("LabelMagnifierModeNatural");
    buttonMagnifierNormal.Content = StaticMethods.GetResource("LabelMagnifierModeNormal");
    labelMagnifierFactor.Content =  StaticMethods.GetResource("LabelMagnifierFactor");
    labelMagnifierScale.Content = StaticMethods.GetResource("LabelMagnifierScale");



    labelInkmarkEnable.Content = LocalConfig.AnnotationEnable ? StaticMethods.GetResource("LabelInkmarkEnable") : StaticMethods.GetResource("LabelInkmarkDisable");
    labelInkmarkMode.Content = StaticMethods.GetResource("LabelInkmarkMode");
    buttonInkmarkPencil.Content = StaticMethods.GetResource("LabelInkmarkModePencil");
    buttonInkmarkFluorescent.Content = StaticMethods.GetResource("LabelInkmarkModeFluorescent");
    labelInkmarkColor.Content = StaticMethods.GetResource("LabelInkmarkColor");



    labelWhiteboardEnable.Content = LocalConfig.WhiteboardEnable ? StaticMethods.GetResource("LabelWhiteboardEnable") : StaticMethods.GetResource("LabelWhiteboardDisable");
    labelWhiteboardMode.Content = StaticMethods.GetResource("LabelWhiteboardMode");
    buttonWhiteboardGreen.Content = StaticMethods.GetResource("LabelWhiteboardModeGreen");
    buttonWhiteboardWhite.Content = StaticMethods.GetResource("LabelWhiteboardModeWhite");
    buttonWhiteboardBlack.Content = StaticMethods.GetResource("LabelWhiteboardModeBlack");
    labelWhiteboardColor.Content = StaticMethods.GetResource("LabelWhiteboardColor");



    labelAntiLossSetting.Content = StaticMethods.GetResource("LabelAntiLossSetting");
    labelSpeedSetting.Content = StaticMethods.GetResource("LabelSpeedSetting");
    labelTimerSwith.Content = StaticMethods.GetResource("LabelTimerSwithOff");
    labelSpeedSlow.Content = StaticMethods.GetResource("LabelSpeedSlow");
    labelSpeedFast.Content = StaticMethods.GetResource("LabelSpeedFast");

    buttonScreenTimer.Content = StaticMethods.GetResource("ButtonScreenTimer");
    var buttonScreenTimerToolTip = new ToolTip() { Content = StaticMethods.GetResource("ToolTipButtonScreenTimer") };
    buttonScreenTimer.ToolTip = buttonScreenTimerToolTip;
    // Refreshes the timer area's texts right after its button captions are set.
    InitialTimerUI();



    textMarkup.Text = StaticMethods.GetResource("LabelTextMarkup");

    labelMicrophonePlayback.Content = StaticMethods.GetResource("LabelMicrophonePlayback");
    labelMicrophoneRecorder.Content = StaticMethods.GetResource("LabelMicrophoneRecorder");



    labelQRShow.Content = StaticMethods.GetResource("LabelQRShow");

    var checkboxLocalPasswordToolTip = new ToolTip() { Content = StaticMethods.GetResource("ToolTipCheckBoxLocalPassword") };

    promptAutoStart.Content = StaticMethods.GetResource("PromptAutoStart");

    promptVersion.Content = StaticMethods.GetResource("PromptVersion");
    promptDownload.Content = StaticMethods.GetResource("PromptDownload");
    promptVendee.Content = StaticMethods.GetResource("PromptVendee");
    promptAddress.Content = StaticMethods.GetResource("PromptAddress");
    promptMail.Content = StaticMethods.GetResource("PromptMail");

    labelVendee.Content = StaticMethods.GetResource("LabelVendee");
    labelAddress.Content = StaticMethods.GetResource("LabelAddress");

    buttonSoftwareUpdate.Content = StaticMethods.GetResource("ButtonUpdate");

    // The hyperlink's inline text is cleared before the new text is added, so running this again
    // replaces the text instead of appending a second copy.
    hyperlinkDownload.Inlines.Clear();
    hyperlinkDownload.Inlines.Add(StaticMethods.GetResource("HyperLinkDownload"));

    hyperlinkMail.Inlines.Clear();
    hyperlinkMail.Inlines.Add(StaticMethods.GetResource("HyperLinkMail"));
  }

  /// <summary>
  /// Copies stored settings into the controls. Handlers are detached first and reattached at the
  /// end, so the IsChecked and Value assignments below do not run OnCheckbox… or OnSpotSpeedChange
  /// while loading.
  /// </summary>
  private void
  InitialConfiguration(bool reconf = false) {

    checkboxLaserEnable.Checked -= OnCheckboxLaserEnable;
    checkboxSpotlightEnable.Checked -= OnCheckboxSpotlightEnable;
    checkboxMagnifierEnable.Checked -= OnCheckboxMagnifierEnable;
    checkboxInkmarkEnable.Checked -= OnCheckboxInkmarkEnable;
    checkboxWhiteboardEnable.Checked -= OnCheckboxWhiteboardEnable;

    checkboxMicrophonePlayback.Checked -= OnCheckboxPlayback;
    checkboxMicrophonePlayback.Unchecked -= OnCheckboxPlayback;
    checkboxMicrophoneRecorder.Checked -= OnCheckboxRecorder;
    checkboxMicrophoneRecorder.Unchecked -= OnCheckboxRecorder;

    sliderSpotSpeed.ValueChanged -= OnSpotSpeedChange;

    /* 加载光感设置 */
    sliderSpotSpeed.Value = LocalConfig.SpotSpeed;
    // Reattached right after the stored speed is assigned, so only this one assignment is kept
    // from firing the handler.
    sliderSpotSpeed.ValueChanged += OnSpotSpeedChange;

    checkboxOpticalLaserEnable.IsChecked = LocalConfig.OpticalLaserEnable;
    sliderOpticalLaserBrightness.Value = LocalConfig.OpticalLaserBrightness;



    /* 加载激光笔设置 */
    checkboxLaserEnable.IsChecked = LocalConfig.LaserEnable;
    sliderLaserColor.Value = LocalConfig.LaserColor;
    rectangleLaserColor.Fill = new SolidColorBrush(LocalConfig.GetLaserColor());
    // Mode 0 selects the natural laser; any other stored value selects solid.
    if (LocalConfig.LaserMode == 0) {
      buttonLaserNatural.IsChecked = true;
    } else {
      buttonLaserSolid.IsChecked = true;
    }
    sliderLaserScale.Value = LocalConfig.LaserScale;



    /* 加载聚光灯设置 */
    checkboxSpotlightEnable.IsChecked = LocalConfig.SpotlightEnable;
    sliderSpotlightGray.Value = LocalConfig.SpotlightGray;
    sliderSpotlightScale.Value = LocalConfig.SpotlightScale;
    SetSpotlightGray(LocalConfig.SpotlightGray);
    SetSpotlightScale(LocalConfig.SpotlightScale);



    /* 加载放大镜设置 */
    checkboxMagnifierEnable.IsChecked = LocalConfig.MagnifierEnable;
    uint factor = LocalConfig.MagnifierFactor;
    // Integer division on a uint: a stored factor of 250 gives 2, not 2.5, before it reaches the
    // slider.
    sliderMagnifierFactor.Value = factor / 100;
    if (LocalConfig.MagnifierMode == 0) {
      buttonMagnifierNatural.IsChecked = true;
    } else {
      buttonMagnifierNormal.IsChecked = true;
    }
    sliderMagnifierScale.Value = LocalConfig.MagnifierScale;



    /* 加载墨迹设置 */
    checkboxInkmarkEnable.IsChecked = LocalConfig.AnnotationEnable;
    // The slider shows the custom colour of the active mode: water colour for mode 0, highlighter
    // colour for any other mode.
    sliderInkmarkColor.Value = LocalConfig.AnnotationMode == 0 ? LocalConfig.AnnotationWaterCustomColor : LocalConfig.AnnotationHighlighterCustomColor;
    rectangleInkmarkColor.Fill = new SolidColorBrush(LocalConfig.AnnotationCustomColor());
    if (LocalConfig.AnnotationMode == 0) {
      buttonInkmarkPencil.IsChecked = true;
    } else {
      buttonInkmarkFluorescent.IsChecked = true;
    }



    /* 加载白板设置 */
    checkboxWhiteboardEnable.IsChecked = LocalConfig.WhiteboardEnable;
    sliderWhiteboardPenColor.Value = LocalConfig.WhiteboardMode == 0 ? LocalConfig.WhiteboardWaterCustomColor : LocalConfig.WhiteboardHighlighterCustomColor;
    rectangleWhiteboardPenColor.Fill = new SolidColorBrush(LocalConfig.WhiteboardCustomColor());

    // Background 0 is green and 1 is white; any other value falls through to black.
    if (LocalConfig.WhiteboardBackground == 0) {
      buttonWhiteboardGreen.IsChecked = true;
    } else if(LocalConfig.WhiteboardBackground == 1) {
      buttonWhiteboardWhite.IsChecked = true;
    } else {
      buttonWhiteboardBlack.IsChecked = true;
    }

    if (LocalConfig.WhiteboardMode == 0) {
      buttonWhiteboardPencil.IsChecked = true;
    } else {
      buttonWhiteboardFluorescent.IsChecked = true;
    }



    /* 加载按键帮助 */
    btnHelp.Content = StaticMethods.GetResource("LabelHelp");
    // A new ToolTip is built and assigned on every call.
    tooltipHelp = new ToolTip();
    tooltipHelp.Content = StaticMethods.GetResource("ToolTipHelp");
    btnHelp.ToolTip = tooltipHelp;



    /* 加载Windows自启动 */
    checkboxAutoStart.IsChecked = LocalConfig.GetAutoStart();



    /* 加载断开预防设置 */
    checkboxLossPrevent.IsChecked = LocalConfig.GetLossPrevention();
    // Cleared only after the checkbox has taken its stored value.
    lossPreventInit = false;



    /* 加载快速分享设置 */
    checkboxShareSource.IsChecked = LocalConfig.GetQrShowEnable();



    /* 加载流媒体设置 */
    LocalConfig.SetMicrophoneRecorder(false);
    // The recorder setting is written as false just above, before both checkboxes read their
    // stored values. The audio handlers are still detached at this point.
    checkboxMicrophonePlayback.IsChecked = LocalConfig.GetMicrophonePlayback();
    checkboxMicrophoneRecorder.IsChecked = LocalConfig.GetMicrophoneRecorder();
    progressBarVolume.Value = 0;



    /* 加载倒计时设置 */
    buttonScreenTimer.IsEnabled = false;

    // Only ModeOnce selects the once button; every other mode shows as cycle.
    if (LocalConfig.GetTimerMode() == TimerSettings.ModeOnce) {
      buttonTimerModeOnce.IsChecked = true;
    } else {
      buttonTimerModeCycle.IsChecked = true;
    }

    // Key settings load while the handlers are still detached; they are reattached only after it
    // returns.
    KeyConfigurationInit();
    checkboxLaserEnable.Checked += OnCheckboxLaserEnable;
    checkboxSpotlightEnable.Checked += OnCheckboxSpotlightEnable;
    checkboxMagnifierEnable.Checked += OnCheckboxMagnifierEnable;
    checkboxInkmarkEnable.Checked += OnCheckboxInkmarkEnable;
    checkboxWhiteboardEnable.Checked += OnCheckboxWhiteboardEnable;

    checkboxMicrophonePlayback.Checked += OnCheckboxPlayback;
    checkboxMicrophonePlayback.Unchecked += OnCheckboxPlayback;
    checkboxMicrophoneRecorder.Checked += OnCheckboxRecorder;
    checkboxMicrophoneRecorder.Unchecked += OnCheckboxRecorder;

    // Loading always ends on the laser tab.
    tabpageLaser.IsSelected = true;
  }

  /// <summary>
  /// Only presses within the top 40 pixels move the window, so that strip acts as a title bar. The
  /// left-button check is needed because DragMove requires the left button to be down.
  /// </summary>
  void
  WindowDragMove(object sender, MouseEventArgs e) {
    if (e.LeftButton == MouseButtonState.Pressed) {
      if (Mouse.GetPosition(this).Y < 40) DragMove();
    }
  }

  /// <summary>
  /// F1 opens help and returns at once. Escape only hides the window, and only when it is currently
  /// visible.
  /// </summary>
  void 
  OnKeyDown(object sender, KeyEventArgs e) {
    if (e.Key == Key.F1) {
      ShowHelp();
      return;
    }

    if (e.Key == Key.Escape) {
      if (Visibility == Visibility.Visible) {
        Visibility = Visibility.Hidden;
      }
    }
  }

  private void 
  buttonMinimumClick(object sender, RoutedEventArgs e) {
    if (Visibility == Visibility.Visible) {
      Visibility = Visibility.Hidden;
    }
  }

  /// <summary>
  /// Close is always cancelled and the window is hidden, so the window object stays alive to be
  /// shown again.
  /// </summary>
  private void 
  OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e) {
    if (Visibility == Visibility.Visible) {
      Visibility = Visibility.Hidden;
    }
    e.Cancel = true;
  }

  private void 
  buttonCloseClick(object sender, RoutedEventArgs e) {
    if (Visibility == Visibility.Visible) {
      Visibility = Visibility.Hidden;
    }
  }

  internal void
  ShowHelp() {
    // A null or empty help address does nothing.
    string url = GetHelpURL();
    if (!string.IsNullOrEmpty(url))
      // A web address opens through the shell, in the default browser.
      Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
  }

  private void 
  buttonHelpClick(object sender, RoutedEventArgs e) {
    ShowHelp();
  }

  /// <summary>
  /// Stops and releases the anti-loss player and sets the field to null, so a second Dispose skips
  /// it. With disposing false nothing is released.
  /// </summary>
  protected virtual void 
  Dispose(bool disposing) {
    if (disposing) {
      if(playerAntiLoss != null) {
        playerAntiLoss.Stop();
        playerAntiLoss.Dispose();
        playerAntiLoss = null;
      }
    }
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// A full reload of controls and key layout happens only when alarmOnly is false and SetDeviceId
  /// found a different device id. The timer UI and TimerAction run on every call, with the negated
  /// alarmOnly passed as the second argument.
  /// </summary>
  internal void 
  Reconfiguration(bool alarmOnly) {
    if(!alarmOnly && reconfiguration) {
      Trace.WriteLine("设备信息更新，重新配置");
      {
        InitialConfiguration(true);
        UpdateKeyLayout();
      }
    }

    /* 设置翻页定时器 */
    InitialTimerUI();
    bool timerSwitch = LocalConfig.GetTimerEnable(true);
    TimerAction(timerSwitch, !alarmOnly);
  }

  /// <summary>
  /// Shows a tab only when its feature is enabled. With the general tab shown, it selects index 0
  /// and sets the sub-tabs; otherwise it selects index 1.
  /// </summary>
  internal void 
  SetFeature(Feature feature) {
    //General
    tabpageGeneral.Visibility = feature.GeneralEnable() ? Visibility.Visible : Visibility.Collapsed;
    if(feature.GeneralEnable()) {
      tabControl.SelectedIndex = 0;
      //Laser
      tabpageLaser.Visibility = feature.LaserEnable() ? Visibility.Visible : Visibility.Collapsed;
      //Spotlight
      tabpageSpotlight.Visibility = feature.SpotlightEnable() ? Visibility.Visible : Visibility.Collapsed;
      //Magnifier
      tabpageMagnifier.Visibility = feature.MagnifierEnable() ? Visibility.Visible : Visibility.Collapsed;
      //Inkmark
      tabpageMarkup.Visibility = feature.AnnotationEnable(FeatureAppVersion.Base) ? Visibility.Visible : Visibility.Collapsed;
      //WhiteBoard
      tabpageWhiteBoard.Visibility = feature.WhiteboardEnable(FeatureAppVersion.Base) ? Visibility.Visible : Visibility.Collapsed;
      // For non-Base annotation versions the enable row is collapsed and Rows drops from 3 to 2,
      // so the remaining rows share the grid's height.
      if (feature.AnnotationVersion() == FeatureAppVersion.Base) {
        gridInkmarkEnable.Visibility = Visibility.Visible;
        uniformgridInkmark.Rows = 3;
      } else {
        gridInkmarkEnable.Visibility = Visibility.Collapsed;
        uniformgridInkmark.Rows = 2;
      }
      // Same for the whiteboard: 4 rows with the enable row, 3 without it.
      if (feature.WhiteboardVersion() == FeatureAppVersion.Base) {
        gridWhiteboardEnable.Visibility = Visibility.Visible;
        uniformgridWhiteboard.Rows = 4;
      } else {
        gridWhiteboardEnable.Visibility = Visibility.Collapsed;
        uniformgridWhiteboard.Rows = 3;
      }
    } else {
      tabControl.SelectedIndex = 1;
    }

    //Share
    tabpageShare.Visibility = feature.ShareEnable() ? Visibility.Visible : Visibility.Collapsed;
    // QR data is synced only when sharing is available.
    if (feature.ShareEnable()) QrSync();

    //Audio
    tabpageAudio.Visibility = feature.MicphoneEnable() ? Visibility.Visible : Visibility.Collapsed;
    // InitialConfiguration detaches the audio handlers before setting these checkboxes; here they
    // are not detached. If they are attached, a changed value runs OnCheckboxPlayback or
    // OnCheckboxRecorder.
    if(feature.MicphoneEnable()) {
      RecorderFileSync();
      checkboxMicrophonePlayback.IsChecked = LocalConfig.GetMicrophonePlayback();
      checkboxMicrophoneRecorder.IsChecked = LocalConfig.GetMicrophoneRecorder();
    }

    //Assist
    rowCountdown.Height = feature.CountdownEnable() ? new GridLength(240) : new GridLength(0);
    rowSpeed.Height = feature.GeneralEnable() ? new GridLength(80) : new GridLength(0);
    rowAntiloss.Height = feature.AntilossEnable() ? new GridLength(50) : new GridLength(0);
  }

  /// <summary>
  /// version must hold at least two elements; { "V1", "B2" } shows "V1 (B2)" and "B2". Dongle data
  /// fills the dongle labels; any other device type fills the main labels.
  /// </summary>
  internal void 
  SetFirmware(HidDeviceType dev, string[] version) {
    //固件
    if (dev == HidDeviceType.Dongle) {
      labelDongleFirmware.Content = version[0] + " (" + version[1] + ")";
      labelDongleFirmwareDate.Content = version[1];
    } else {
      labelFirmware.Content = version[0] + " (" + version[1] + ")";
      labelFirmwareDate.Content = version[1];
    }
  }

  /// <summary>
  /// Element 0 goes to the version label and element 1 to the date label, chosen by device type as
  /// in SetFirmware.
  /// </summary>
  internal void 
  SetHardware(HidDeviceType dev, string[] version) {
    //硬件
    if (dev == HidDeviceType.Dongle) {
      labelDongleHardware.Content = version[0];
      labelDongleHardwareDate.Content = version[1];
    } else {
      labelHardware.Content = version[0];
      labelHardwareDate.Content = version[1];
    }
  }

  /// <summary>
  /// A null or empty alias falls back to the model field stored by SetModel for a non-dongle
  /// device.
  /// </summary>
  internal void 
  SetAliasName(string alias) {
    //产品型号
    if (alias == null || alias.Length == 0) {
      titleModel.Text = model;
    } else {
      titleModel.Text = alias;
    }
  }

  /// <summary>
  /// A dongle model is only stored in dongleModel; other devices also update the model label and
  /// the title.
  /// </summary>
  internal void 
  SetModel(HidDeviceType dev, string model) {
    //产品型号
    if(dev == HidDeviceType.Dongle) {
      dongleModel = model;
    } else {
      this.model = model;
      labelModel.Content = model;
      titleModel.Text = model;
    }
  }

  /// <summary>
  /// With BLE, the dongle row shrinks to height 0. The BLE label is Hidden rather than Collapsed
  /// when unused, so it keeps its layout space.
  /// </summary>
  internal void 
  SetDualModeBle(bool ble) {
    //产品型号
    labelDualModelBle.Visibility = ble ? Visibility.Visible : Visibility.Hidden;
    //dongle行
    gridRowDongle.Height = ble ? new GridLength(0) : new GridLength(80);
  }

  /// <summary>
  /// The existence check uses a "Resources/Model/" path, while loading uses a root URI built from
  /// "Model/". A missing key image falls back to KeyH116.png.
  /// </summary>
  internal void
  UpdateKeyLayout() {
    string modelImage = KeyConfigurationLayout(model);
    string keyImage = GetKeyLayoutImage(model);

    if (StaticMethods.ResourceExists(string.Format("Resources/Model/{0}", keyImage))) {
      string keyUri = StaticMethods.GetRootResourceUri(string.Format("Model/{0}", keyImage));
      imageKeys.Source = new BitmapImage(new Uri(keyUri, UriKind.RelativeOrAbsolute));
    } else {
      string defaultUri = StaticMethods.GetRootResourceUri("Model/KeyH116.png");
      imageKeys.Source = new BitmapImage(new Uri(defaultUri, UriKind.RelativeOrAbsolute));
    }

    // A null or empty model image name leaves the title image's visibility as it was; a name with
    // no matching resource hides it.
    if (modelImage != null && modelImage.Length > 0) {
      if (StaticMethods.ResourceExists(string.Format("Resources/Model/{0}", modelImage))) {
        string modelUri = StaticMethods.GetRootResourceUri(string.Format("Model/{0}", modelImage));
        titleModelImage.ImageSource = new BitmapImage(new Uri(modelUri, UriKind.RelativeOrAbsolute));
        titleModelPathBackgroup.Visibility = Visibility.Visible;
        titleModelPathImage.Visibility = Visibility.Visible;
      } else {
        titleModelPathBackgroup.Visibility = Visibility.Hidden;
        titleModelPathImage.Visibility = Visibility.Hidden;
      }
    }
  }

  /// <summary>
  /// Builds the key from the vender string, so "X" looks up "TitleVendeeX". TryFindResource returns
  /// null when the key is missing, which falls back to the generic brand.
  /// </summary>
  internal void
  SetVender(string vender) {
    this.vender = vender;
    string key = "TitleVendee" + vender;
    object brand = Application.Current.TryFindResource(key);
    titleBrand.Content = brand != null ? brand : StaticMethods.GetResource("TitleVendee");
  }

  /// <summary>
  /// Sets the flag that Reconfiguration checks: true when the new id differs from lastDeviceId.
  /// </summary>
  internal void
  SetDeviceId(string devId) {
    reconfiguration = devId != lastDeviceId;
    labelDeviceId.Content = devId;
  }

  internal void
  SetFirmVersion(byte firmversion) {
  }

  /// <summary>
  /// Hides the level glyph and percentage and shows only the battery icon in red.
  /// </summary>
  internal void
  BatteryLow() {
    labelBatteryPercent.Visibility = Visibility.Hidden;
    labelBatteryLevel.Visibility = Visibility.Hidden;
    labelBatteryIcon.Visibility = Visibility.Visible;
    labelBatteryIcon.Content = "\uEBA0";
    labelBatteryIcon.Foreground = new SolidColorBrush(Colors.Red);
  }

  /// <summary>
  /// Picks a font glyph by tens of percent, using integer division: level 45 gives 0xEBA0 + 4 =
  /// 0xEBA4, and 100 gives 0xEBAA. The level glyph is drawn at alpha 64 behind the icon.
  /// </summary>
  internal void
  BatteryNormal(uint level) {
    labelBatteryLevel.Foreground = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
    labelBatteryLevel.Visibility = Visibility.Visible;
    uint glyph = 0xEBA0 + level / 10;
    labelBatteryLevel.Content = System.Convert.ToChar(glyph);

    labelBatteryIcon.Visibility = Visibility.Visible;
    labelBatteryIcon.Content = "\uEBA0";
    // Below 20 the icon turns orange; at 20 and above it is white.
    if (level < 20) {
      labelBatteryIcon.Foreground = new SolidColorBrush(Colors.Orange);
    } else {
      labelBatteryIcon.Foreground = new SolidColorBrush(Colors.White);
    }

    labelBatteryPercent.Visibility = Visibility.Visible;
    labelBatteryPercent.Content = string.Format("{0}%", level);
  }

  /// <summary>
  /// The charging glyphs use a different base: level 45 gives 0xEBAB + 4 = 0xEBAF. The percentage
  /// is hidden while charging.
  /// </summary>
  internal void
  BatteryCharging(uint level) {
    labelBatteryLevel.Visibility = Visibility.Hidden;
    uint glyph = 0xEBAB + level / 10;
    labelBatteryIcon.Content = System.Convert.ToChar(glyph);
    labelBatteryIcon.Foreground = new SolidColorBrush(Colors.White);
    labelBatteryIcon.Visibility = Visibility.Visible;
    labelBatteryPercent.Visibility = Visibility.Hidden;
  }

  /// <summary>
  /// Uses one fixed glyph in the green from "#a6d785" and hides the level and percentage.
  /// </summary>
  internal void
  BatteryFull() {
    labelBatteryLevel.Visibility = Visibility.Hidden;
    labelBatteryIcon.Content = "\uEBB5";
    labelBatteryIcon.Foreground = new SolidColorBrush(StaticMethods.StringToColor("#a6d785"));
    labelBatteryIcon.Visibility = Visibility.Visible;
    labelBatteryPercent.Visibility = Visibility.Hidden;
  }

  /// <summary>
  /// ORs one SCENE_MODE bit per enabled feature; laser plus magnifier gives SCENE_MODE_LASER |
  /// SCENE_MODE_MAGNIFIER. With no feature enabled it returns false without contacting the device.
  /// Otherwise it returns the result of sending the map to the remote.
  /// </summary>
  internal bool
  SceneMapSync() {
    byte scene = 0;
    scene |= (byte)(LocalConfig.LaserEnable ? SCENE_MODE_LASER : 0);
    scene |= (byte)(LocalConfig.SpotlightEnable ? SCENE_MODE_SPOTLIGHT : 0);
    scene |= (byte)(LocalConfig.MagnifierEnable ? SCENE_MODE_MAGNIFIER : 0);
    scene |= (byte)(LocalConfig.AnnotationEnable ? SCENE_MODE_INKMARK : 0);
    scene |= (byte)(LocalConfig.WhiteboardEnable ? SCENE_MODE_WHITEBOARD : 0);
    if (scene == 0) return false;

    Trace.WriteLine(string.Format("更新场景: {0:x}", scene));
    return DeviceHid.SetSceneMap(HidDeviceType.Remote, scene);
  }
}
}
