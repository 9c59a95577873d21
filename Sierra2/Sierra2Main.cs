/*
 * Runs the main window of the app. It hosts a docking control whose config pane flies out under a
 * custom flyout behavior, and it answers event-aggregator messages that open or close that pane,
 * swap the skin or font color, or close the app. Closing is guarded by a prompt about unsaved
 * profiles: ConfirmProfileSave and its dialog callback set isExit, and the closing handlers read
 * it to either shut down or cancel. Window position is kept across runs: each move signals
 * savePosition, and a background thread started on Load waits until moves stop, then writes
 * "Left,Top" to Settings; Load reads that value back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Reflection;
using System.Windows.Resources;
using System.Threading; 
using System.Resources;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using System.ComponentModel;

using BelmeVo;
using Sierra2.Shared.UI;


namespace Sierra2 
{
	/// <summary>
	/// Interaction logic for Sierra2Main.xaml
	/// </summary>
	public partial class Sierra2Main : Window, IHandle<OpenConfigEvent>,IHandle<ChangeSkinsEvent>, IHandle<ChangeFontEvent>,IHandle<CloseAppEvent>, IHandle<RefreshUIEvent>
	{
        /// <summary>
        /// Signalled on every location change and consumed by SavePositionThread. Being an
        /// AutoResetEvent, a signal set before anyone waits stays pending until one wait takes it.
        /// </summary>
        protected AutoResetEvent savePosition = new AutoResetEvent(false);

		/// <summary>
		/// Decides whether a close request goes through; written by ConfirmProfileSave and
		/// OnProfileDialogClosed, read by Window_Closing and TaskbarRadWindow_PreviewClosed.
		/// </summary>
		private bool isExit = false;
		/// <summary>
		/// Static copy of configPane set in the constructor, so the nested CustomFlyoutBehavior can
		/// compare the host's selected pane against it; the last constructed window wins.
		/// </summary>
		private static RadPane ConfigPane;
		private static Action<bool> DeselectIcons;
		public  Popup        _configPopup = null;
		/// <summary>
		/// Set to true by OnProfileDialogClosed only when the user answers Yes; ConfirmProfileSave
		/// reads it to decide whether to call SaveProfile.
		/// </summary>
		private bool         saveProfile = false;
        /// <summary>
        /// Set when Handle(OpenConfigEvent) opens the pane, so the next Grid_MouseLeftButtonUp is
        /// skipped once instead of deselecting icons and closing the pane again.
        /// </summary>
        private bool click_handled = false;
        /// <summary>
        /// A single instance handed to mainDock in the constructor; its pending-pane state is per
        /// instance, while QuickOpen and HideAlways are static and shared.
        /// </summary>
        private CustomFlyoutBehavior OurBehavior = new CustomFlyoutBehavior();
        /// <summary>
        /// Built once and reused by ApplySkin as the MainGrid background, together with darkImg.
        /// </summary>
        private ImageBrush lightImg = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Images/BrushedAluminumLight.jpg", UriKind.Absolute)));
        /// <summary>
        /// Path last given to ApplySkin(string); a repeat request for the same path returns false
        /// without touching dictionaries.
        /// </summary>
        private string lastSkin = "";

        private ImageBrush darkImg = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Images/BrushedAluminumDark.jpg", UriKind.Absolute)));

        /// <summary>
        /// Filled from the Misc resource set, in the culture from SelectedCulture.ReadReg, just
        /// before each dialog is shown.
        /// </summary>
        public string strWindowCloseMsg { get; set; }
		public string strProfileSaveMsg { get; set; }
		public string strYes            { get; set; }
		public string strNo             { get; set; }
		public string strOK             { get; set; }
		public string strCancel         { get; set; }
		public string strProfileName    { get; set; }

		public CommonViewModel CommonVM
		{
			get { return SharedUIMain.Inst.CommonVM; }
		}

		/// <summary>
		/// Fetched lazily by reflection from the private "popup" field of the AutoHideArea that is
		/// an ancestor of configPane. While no such ancestor exists it stays null and the lookup is
		/// retried on each get; setting null forces a fresh lookup.
		/// </summary>
		private Popup configPopup
		{
			get
			{
				if (_configPopup == null)
				{
					var accessor = typeof(AutoHideArea).GetField("popup", BindingFlags.NonPublic | BindingFlags.Instance);

					var area = Telerik.Windows.Controls.ParentOfTypeExtensions.ParentOfType<AutoHideArea>(configPane);
					if (area != null)
					{
						_configPopup = accessor.GetValue(area) as Popup;
					}
				}
				return _configPopup;
			}
			set
			{
				_configPopup = value;
			}
		}
		/// <summary>
		/// Returns true when the config pane is closed, after dropping the cached popup. When open,
		/// it moves the popup's HorizontalOffset by one and back, which makes the popup place
		/// itself again so it follows the moved window, and returns false.
		/// </summary>
		private bool updateConfigPopup()
		{
			if (!configPane.IsSelected)
			{
				//Config pane is closed, revert back to found Popup
				configPopup = null;
				return true;
			}
			
			if (configPopup != null)
			{
				var h = configPopup.HorizontalOffset;
				configPopup.HorizontalOffset = h + 1;
				configPopup.HorizontalOffset = h;
			}
			return false;
		}
		/// <summary>
		/// The base handler runs only while the config pane is closed. savePosition is signalled in
		/// both cases, so every move counts toward the delayed position save.
		/// </summary>
		protected override void OnLocationChanged(EventArgs e)
		{
			if (updateConfigPopup())
			{
				base.OnLocationChanged(e);
			}
            savePosition.Set();
        }

		/// <summary>
		/// Measures, in window coordinates, the menu's right edge, the logo's origin and the
		/// language box's left edge, then shifts the logo's margins to clear both. Example:
		/// menuRightBound 300, logoRightBound 250, Margin.Left 10 gives 10 + 50 + 500 = 560.
		/// </summary>
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			var menuRightBound = quickOptions.ActualWidth + quickOptions.TranslatePoint(new Point(0, 0), BelmeVoWindow).X;
			var logoRightBound = elmetecLogo.TranslatePoint(new Point(0, 0), BelmeVoWindow).X;
			var langLeftBound = ddSelectLanguage.TranslatePoint(new Point(0, 0), BelmeVoWindow).X;
			var logoLeftBound = logoRightBound + elmetecLogo.ActualWidth - elmetecLogo.Margin.Right;

			double newMarginLeft = 0, newMarginRight = 0;

			if (menuRightBound > logoRightBound)
			{
				//Menu over-laps logo on left side
				newMarginLeft = elmetecLogo.Margin.Left + (menuRightBound - logoRightBound) + 500;//Additional, because text must be hidden!
			}
			else
			{
				//Menu no longer over-laps logo, move logo back
				newMarginLeft = elmetecLogo.Margin.Left - (logoRightBound - menuRightBound);
				// If pulling the logo back would make the left margin negative, it is set to 500
				// rather than to zero.
				if (newMarginLeft < 0)
				{
					newMarginLeft = 500;
				}
			}
			// Example: logoLeftBound 900, langLeftBound 850, Margin.Right 20 gives a right margin
			// of 20 + 50 = 70.
			if (logoLeftBound > langLeftBound)
			{
				//Language over-laps logo on right side
				newMarginRight = elmetecLogo.Margin.Right + (logoLeftBound - langLeftBound);
			}
			else
			{
				//Language no longer over-laps logo, move logo back
				newMarginRight = elmetecLogo.Margin.Right - (langLeftBound - logoLeftBound);
				if (newMarginRight < 0)
				{
					newMarginRight = 0;
				}
			}
			elmetecLogo.Margin = new Thickness(newMarginLeft, 0, newMarginRight, 0);
			base.OnRenderSizeChanged(sizeInfo);

			// Resizing clears icon highlights but passes false, so the config pane stays as it is.
			deselectIcons(false);
		}
		protected override void OnDeactivated(EventArgs e)
		{
			base.OnDeactivated(e);
			// Losing focus clears icon highlights the same way, without closing the config pane.
			deselectIcons(false);
		}
        /// <summary>
        /// Waits for moves with a 500 ms timeout. After a signal it keeps sleeping 250 ms for as
        /// long as further signals arrive within 250 ms, so a drag produces one write after
        /// movement pauses. Left and Top are read through Dispatcher.Invoke because they belong to
        /// the UI thread, and they are truncated to int in the "x,y" form that BelmeVoWindow_Loaded
        /// parses. The loop has no exit; the thread is a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        protected void SavePositionThread()
        {
            while (true)
            {
                if (savePosition.WaitOne(500))
                {
                    do
                    {
                        Thread.Sleep(250);
                    }
                    while (savePosition.WaitOne(250));
                    Dispatcher.Invoke((Action)(() =>
                    {
                        Settings.Set("WindowPosition", ((int)(this.Left)) + "," + ((int)(this.Top)));
                    }));
                }
            }
        }
        /// <summary>
        /// InitializeComponent must run first, because mainDock and configPane are used right after
        /// it. Subscribing to the aggregator routes the messages to the Handle overloads.
        /// </summary>
        public Sierra2Main()
		{
			InitializeComponent();
			mainDock.FlyoutBehavior = OurBehavior;
			ConfigPane = configPane;
			DeselectIcons = deselectIcons;
			SharedUIMain.EventAggr.Subscribe(this);
			this.DataContext = SharedUIMain.Inst.CommonVM;
		}
		/// <summary>
		/// Applies the skin.
		/// </summary>
		/// <param name="skinDictPath">The skin dictionary path.</param>
		internal bool ApplySkin(string skinDictPath)
		{
			if (lastSkin == skinDictPath)
			{
				return false;
			}
			lastSkin = skinDictPath;
			// Clearing first leaves exactly the skin dictionary and BelmeVo.xaml. BelmeVo.xaml is
			// added last, so its keys take precedence over the same keys in the skin.
			Application.Current.Resources.MergedDictionaries.Clear();

			if (skinDictPath.Contains("Light"))
			{
				Application.Current.Resources.MergedDictionaries.Add(
					new ResourceDictionary { Source = new Uri("../Skins/ElmetecLight.xaml", 
                    UriKind.RelativeOrAbsolute) });
                MainGrid.Background = lightImg;
			}
			else
			{
				Application.Current.Resources.MergedDictionaries.Add(
					new ResourceDictionary { Source = new Uri("../Skins/ElmetecDark.xaml",
                    UriKind.RelativeOrAbsolute) });
                MainGrid.Background = darkImg;
            }

			Application.Current.Resources.MergedDictionaries.Add(
				new ResourceDictionary { Source = new Uri("../Skins/BelmeVo.xaml",
                    UriKind.RelativeOrAbsolute) });

			// Throws if the application does not hold exactly the two dictionaries added above.
			if (Application.Current.Resources.MergedDictionaries.Count != 2)
			{
				throw new Exception("One or more dictionaries failed to load.");
			}
			return true;
		}

		/// <summary>
		/// Applies the skin.
		/// </summary>
		/// <param name="skinDictionaryUri">The skin dictionary URI.</param>
		private void ApplySkin(Uri skinDictionaryUri)
		{
			var curDict = Resources.MergedDictionaries;
			if ((curDict != null) && (curDict.Count == 3))
			{
				curDict[0] = Application.LoadComponent(skinDictionaryUri) as ResourceDictionary;
			}
		}

		/// <summary>
		/// Confirms if app and all opened windows should be closed. Warns if not saved.
		/// </summary>
		void ConfirmProfileSave()
		{
			// Asks before exiting when the profile is dirty or no profile exists yet; otherwise
			// exit is allowed directly. Yes, No and dismiss are mapped to saveProfile and isExit
			// by OnProfileDialogClosed.
			if (Profiles.IsDirty || SharedUIMain.Inst.CommonVM.CurrentProfile == null) 
			{
				var manager = new ResourceManager("Sierra2.Resources.Misc.Misc", Assembly.GetEntryAssembly());

				var culture         = SelectedCulture.ReadReg();

				strWindowCloseMsg   = manager.GetString("strWindowCloseMsg", culture);
				strYes              = manager.GetString("strYes", culture);
				strNo               = manager.GetString("strNo", culture);

				RadWindow.Confirm(new DialogParameters
				{
					Content                 = strWindowCloseMsg,
					Header                  = "BelmeVo",
					OkButtonContent         = strYes,
					CancelButtonContent     = strNo,
					Closed                  = OnProfileDialogClosed,
					Owner                   = this
				});
				if (saveProfile)
					SaveProfile();
			}
			else
			{
				isExit = true;
			}
		}

		/// <summary>
		/// Saves current Profile, with a new name if given.
		/// </summary>
		void SaveProfile()
		{
			if(SharedUIMain.Inst.CommonVM.CurrentProfile == null)
			{
                var manager = new ResourceManager("Sierra2.Resources.Misc.Misc", Assembly.GetEntryAssembly());
                var culture         = SelectedCulture.ReadReg();
				strProfileSaveMsg   = manager.GetString("strProfileSaveMsg", culture);
                strOK               = manager.GetString("strOK", culture);
                strCancel           = manager.GetString("strCancel", culture);
                strProfileName      = manager.GetString("strProfileName", culture);

                var profparams = new DialogParameters
				{
					Content             = strProfileSaveMsg,
					Header              = "BelmeVo",
					Closed              = OnNewProfile,
					Owner               = this,
                    OkButtonContent     = strOK,
                    CancelButtonContent = strCancel
				};
                RadWindow.Prompt(profparams);
            }
            else
            {
                SharedUIMain.Inst.ProfileManager.Save(null);
            }
		}
		
		/// <summary>
		/// Only R, G and B are copied, so the brush is always fully opaque. It is stored in this
		/// window's resources, which take precedence over the application-level dictionaries for
		/// this window.
		/// </summary>
		internal void ApplyFontColor(Color color)
		{
			Resources["ForegroundBrush"] = new SolidColorBrush { Color = Color.FromRgb(color.R, color.G, color.B) };
		}
		
		/// <summary>
		/// SmartDispatcher is marked as exiting before the prompt. If the user stays, the close is
		/// cancelled and the flag is cleared; if not, the UI dispatcher is shut down.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			SmartDispatcher.isExiting = true;

			ConfirmProfileSave();

			var dispatcher = System.Windows.Application.Current.Dispatcher;
			if (isExit)
				dispatcher.InvokeShutdown();
			if (!isExit)
			{
				e.Cancel = true;
				SmartDispatcher.isExiting = false;
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			System.Windows.Application.Current.Shutdown();
		}

		/// <summary>
		/// Same confirmation for the tray window, but it cancels without touching SmartDispatcher.
		/// </summary>
		private void TaskbarRadWindow_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
		{
			ConfirmProfileSave();
			if (!isExit)
			{
				e.Cancel = true;
			}
		}

		private void TaskbarRadWindow_Closed(object sender, WindowClosedEventArgs e)
		{
			System.Windows.Application.Current.Shutdown();
		}


		private void btnProfileSave_Click(object sender, RoutedEventArgs e)
		{
			SaveProfile();
		}

		private void btnTrayExit_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Called when [profile save dialog closed]. This is the saveProfile dialog for Yes, No, Cancel closing app.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="Telerik.Windows.Controls.WindowClosedEventArgs"/> instance containing the event data.</param>
		private void OnProfileDialogClosed(object sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
		{
			if (e.DialogResult == true)
			{
				saveProfile    = true;
				isExit         = true;
			}
			else
			{
				saveProfile = false;
				// User click No
				if (e.DialogResult == false)
				{
					isExit = true;
				}
				else
				{
					isExit = false;
				}
			}
		}

		/// <summary>
		/// Saves only on OK, with the typed name passed through Profiles.CleanName; cancelling
		/// saves nothing.
		/// </summary>
		private void OnNewProfile(object sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
		{
			if (e.DialogResult == true)
			{
				SharedUIMain.Inst.ProfileManager.Save(Profiles.CleanName(e.PromptResult));
			}
		}

		private void Window_StateChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Restores the window only when minimized; other states are left alone.
		/// </summary>
		private void TaskbarIcon_Click(object sender, RoutedEventArgs e)
		{
			if( WindowState == WindowState.Minimized)
			{
				WindowState = System.Windows.WindowState.Normal;
				ShowInTaskbar = true;
			}
		}

		/// <summary>
		/// Handles the specified message.
		/// </summary>
		/// <param name="message">The message.</param>
		public void Handle(OpenConfigEvent message)
		{
			var isOpen = message.IsOpen;
			if (message.ToggleOpenClose)
			{
				isOpen = !(configPane.IsSelected);
			}
			var area = Telerik.Windows.Controls.ParentOfTypeExtensions.ParentOfType<AutoHideArea>(configPane);
			if (area == null)
			{
				return;
			}
			if (isOpen)
			{
				click_handled = true;
				mainDock.FlyoutBehavior.OnPaneActivated(area, configPane);
			}
			else
			{
				mainDock.FlyoutBehavior.OnPaneDeactivated(area, configPane);
			}
		}
		/// <summary>
		/// The font color is applied again after the skin swap, and the profile marked dirty, only
		/// when the skin really changed.
		/// </summary>
		public void Handle(ChangeSkinsEvent message)
		{
			if (ApplySkin(message.Path))
			{
				ApplyFontColor(SharedUIMain.Inst.CommonVM.FontColor);
				Profiles.IsDirty = true;
			}
		}
		/// <summary>
		/// Marks the profile dirty even if the color equals the current one.
		/// </summary>
		public void Handle(ChangeFontEvent message)
		{
			Profiles.IsDirty = true;
			ApplyFontColor(message.FontColor);						
		}
		/// <summary>
		/// Close runs Window_Closing, so the unsaved-profile prompt still applies.
		/// </summary>
		public void Handle(CloseAppEvent message)
		{
			if (message.IsClose)
			{
				Close();
			}
		}


        /// <summary>
        /// A highlighted device is one whose BGColor is DeepSkyBlue; such devices go back to Black
        /// and others are untouched. With closeConfigPane, the published event also comes back to
        /// this window's Handle(OpenConfigEvent), which closes the pane.
        /// </summary>
        private void deselectIcons(bool closeConfigPane)
        {
            foreach (var device in SharedUIMain.Inst.CommonVM.AllDeviceList)
            {
                if (device.BGColor == Colors.DeepSkyBlue)
                {
                    device.BGColor = Colors.Black;
                }
            }
            if (closeConfigPane)
            {
                SharedUIMain.EventAggr.Publish(new OpenConfigEvent { IsOpen = false });
            }
        }
		/// <summary>
		/// A click in the grid closes the config pane and clears highlights, except for the one
		/// click flagged by click_handled and clicks over the popup or the pane.
		/// </summary>
		private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
            
            if (click_handled)
            {
                click_handled = false;
                return;
            }
            if (configPopup != null && configPopup.IsMouseOver)
			{
				return;
			}
			if (configPane.IsMouseOver)
			{
				return;
			}
			deselectIcons(true);
		}

        /// <summary>
        /// The stored position is used only if it splits into exactly two integers; otherwise the
        /// window keeps its default place. Setting Left/Top here signals savePosition before the
        /// thread exists, and the AutoResetEvent keeps that signal, so the thread's first wait
        /// picks it up and writes the position back.
        /// </summary>
        private void BelmeVoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var pos = Settings.Get("WindowPosition", "");
            if (pos != "")
            {
                int posx = 0;
                int posy = 0;
                string[] coords = pos.Split(',');
                if (coords != null && coords.Length == 2)
                {
                    if (int.TryParse(coords[0], out posx) && int.TryParse(coords[1], out posy))
                    {
                        Left = posx;
                        Top = posy;
                    }
                }
            }
            configPane.IsTabStop = false;
            cpuPane.IsTabStop = false;
            afpPane.IsTabStop = false;
            Thread thr = new Thread(new ThreadStart(() => SavePositionThread()));
            thr.IsBackground = true;
            thr.Start();
        }

        private void mainGroupsView_Deactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Sets the shared flyout flags from the activated pane's header text: Graph and Power open
        /// the flyout without delay, Options lets the config pane hide on mouse leave, and unknown
        /// headers leave the flags unchanged.
        /// </summary>
        private void mainGroupsView_Activated(object sender, EventArgs e)
        {
            var pane = sender as RadDocumentPane;
            switch( pane.Header.ToString() )
            {
                case "System":
                    {
                        Sierra2Main.CustomFlyoutBehavior.HideAlways = false;
                        Sierra2Main.CustomFlyoutBehavior.QuickOpen = false;
                        break;
                    }
                case "Groups":
                    {
                        Sierra2Main.CustomFlyoutBehavior.HideAlways = false;
                        Sierra2Main.CustomFlyoutBehavior.QuickOpen = false;
                        break;
                    }
                case "Graph":
                    {
                        Sierra2Main.CustomFlyoutBehavior.HideAlways = false;
                        Sierra2Main.CustomFlyoutBehavior.QuickOpen = true;
                        break;
                    }
                case "Power":
                    {
                        Sierra2Main.CustomFlyoutBehavior.HideAlways = false;
                        Sierra2Main.CustomFlyoutBehavior.QuickOpen = true;
                        break;
                    }
                case "Options":
                    {
                        Sierra2Main.CustomFlyoutBehavior.HideAlways = true;
                        Sierra2Main.CustomFlyoutBehavior.QuickOpen = false;
                        break;
                    }

            }
        }
        public void Handle(RefreshUIEvent message)
        {
        }

        /// <summary>
        /// Flyout logic for the dock: opening goes through an open timer unless QuickOpen is set,
        /// switching panes closes the current one first, and the config pane ignores mouse leave
        /// unless HideAlways is set.
        /// </summary>
        public class CustomFlyoutBehavior : IFlyoutBehavior
        {
            private RadPane nextPane;
            public static bool QuickOpen = false;
            public static bool HideAlways = false;
            FieldInfo popupFi = typeof(AutoHideArea).GetField("popup", BindingFlags.NonPublic | BindingFlags.Instance);

            private HashSet<RadPane> discoveredPanes = new HashSet<Telerik.Windows.Controls.RadPane>();

            void IFlyoutBehavior.OnOpeningTimerTimeout(IFlyoutHost host)
            {
                host.StartOpenAnimation();
            }

            /// <summary>
            /// When a switch is pending, the closing timer selects the new pane and starts its open
            /// timer instead of animating the close.
            /// </summary>
            void IFlyoutBehavior.OnClosingTimerTimeout(IFlyoutHost host)
            {
                if (this.nextPane != null)
                {
                    host.SetSelectedPane(this.nextPane);
                    host.StartOpenTimer();
                    this.nextPane = null;
                }
                else
                {
                    host.StartCloseAnimation();
                }
            }

            /// <summary>
            /// From NotShown, the pane is selected and opens at once when QuickOpen is set, or
            /// after the open timer otherwise. Re-requesting the shown pane during its closing
            /// timer cancels the close so it stays open.
            /// </summary>
            private void OpenPane(IFlyoutHost host, RadPane pane)
            {
                // A switch still pending from an earlier request is dropped.
                this.nextPane = null;
                if (host.CurrentState == FlyoutState.NotShown)
                {
                    host.SetSelectedPane(pane);
                    if (QuickOpen)
                    {
                        host.StartOpenAnimation();
                    }
                    else
                    {
                        host.StartOpenTimer();
                    }
                }
                else if (pane != host.SelectedPane)
                {
                    // A different pane is showing, so it closes first. The requested pane is
                    // remembered, and OnClosingTimerTimeout selects it and starts its open timer.
                    this.nextPane = pane;
                    host.StartCloseTimer();
                }
                else if (host.CurrentState == FlyoutState.ClosingTimer)
                {
                    host.CancelCloseTimer();
                }
            }

            void IFlyoutBehavior.OnMouseEnter(IFlyoutHost host, RadPane targetPane)
            {
                this.OpenPane(host, targetPane);
            }
            void IFlyoutBehavior.OnPaneActivated(IFlyoutHost host, RadPane targetPane)
            {
                OpenPane(host, targetPane);
            }
            /// <summary>
            /// The config pane is kept open on mouse leave unless HideAlways is set, and an active
            /// pane is never closed here. An opened or opening pane gets a close timer.
            /// </summary>
            void IFlyoutBehavior.OnMouseLeave(IFlyoutHost host)
            {
                RadPane selectedPane = host.SelectedPane;

                if (!HideAlways && selectedPane == ConfigPane)
                {
                    return;
                }

                if (selectedPane != null && selectedPane.IsActive == false)
                {
                    if (host.CurrentState == FlyoutState.Opened || host.CurrentState == FlyoutState.OpeningAnimation)
                    {
                        host.StartCloseTimer();
                    }
                    else if (host.CurrentState == FlyoutState.OpeningAnimation)
                    {
                        host.StartCloseAnimation();
                    }
                    else if (host.CurrentState == FlyoutState.OpeningTimer)
                    {
                        host.CancelOpenTimer();
                        host.SetSelectedPane(null);
                    }
                }
            }
            /// <summary>
            /// Unlike mouse leave, deactivation starts the close animation directly, with no timer;
            /// a pane still waiting to open has its timer cancelled and its selection cleared.
            /// </summary>
            void IFlyoutBehavior.OnPaneDeactivated(IFlyoutHost host, RadPane targetPane)
            {
                RadPane selectedPane = host.SelectedPane;
                {
                    if (selectedPane != null && selectedPane.IsActive == false)
                    {
                        if (host.CurrentState == FlyoutState.Opened || host.CurrentState == FlyoutState.OpeningAnimation)
                        {
                            host.StartCloseAnimation();
                        }
                        else if (host.CurrentState == FlyoutState.OpeningTimer)
                        {
                            host.CancelOpenTimer();
                            host.SetSelectedPane(null);
                        }
                    }
                }
            }

            /// <summary>
            /// A click activates the pane, which leads to OnPaneActivated and so to OpenPane.
            /// </summary>
            void IFlyoutBehavior.OnPaneMouseLeftButtonDown(IFlyoutHost host, RadPane targetPane)
            {
                host.ActivatePane(targetPane);
            }
        }
    }
}
