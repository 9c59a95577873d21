/*
 * Starts the WPF application: applies a dark Telerik theme, turns off tab stops for controls by
 * default, then, with aggregated events suppressed, initialises the shared UI singleton and opens
 * the main window sized, placed and skinned from the common view-model settings, with
 * SharedUIMain.IsInit true during that setup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Sierra2.Shared;
using Sierra2.Shared.UI;
using Telerik.Windows.Controls;

namespace Sierra2
{
    public class App : Application
    {
        public String Name = "";

        protected override void OnStartup(StartupEventArgs e)
        {
            String resourceKey = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(""));
            Name = AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "");
            Application.Current.Resources[resourceKey] = "BelmeVo 2";

            StyleManager.ApplicationTheme = new Expression_DarkTheme();

            // Overriding the base Control metadata changes the IsTabStop default for derived
            // controls, so it runs before any window is built.
            Control.IsTabStopProperty.OverrideMetadata(
                typeof(Control), new FrameworkPropertyMetadata(false));
            EventAggregator.SuppressEvents(() =>
            {
                base.OnStartup(e);


                //Initialise UI Bits
                SharedUIMain uiMain = SharedUIMain.Inst;
                uiMain.Init();
                SharedUIMain.IsInit = true;

                Sierra2Main mw = new Sierra2Main();

                // Geometry and state are set before Show, so the window first appears at its
                // stored placement.
                mw.Height = uiMain.CommonVM.WinHeight;
                mw.Width = uiMain.CommonVM.WinWidth;
                mw.Top = uiMain.CommonVM.WinTop;
                mw.Left = uiMain.CommonVM.WinLeft;
                mw.WindowState = uiMain.CommonVM.WinState;

                mw.ApplySkin(uiMain.CommonVM.SkinPath);
                mw.ApplyFontColor(uiMain.CommonVM.FontColor);

                mw.Show();
                SharedUIMain.IsInit = false;
            });
        }

        public void ProcessArguments(String[] args)
        {
        }
    }
}
