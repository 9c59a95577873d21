// Compile-level stand-in for Telerik UI for WPF, a commercial library that no registry here
// serves. Only the types and members Sierra2's code and XAML use, built on plain WPF controls;
// the real library replaces it where it is licensed. WPF does not run on these machines.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Windows.Controls.Docking;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows
{
    public class RadRoutedEventArgs : RoutedEventArgs
    {
    }
}

namespace Telerik.Windows.Controls
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class Theme
    {
    }

    public class Expression_DarkTheme : Theme
    {
    }

    public static class StyleManager
    {
        /// <summary>
        /// Setting ApplicationTheme in this stub only stores the value and restyles nothing, while
        /// in Telerik it selects the theme that controls are drawn with.
        /// </summary>
        public static Theme ApplicationTheme { get; set; }
    }

    public static class ParentOfTypeExtensions
    {
        /// <summary>
        /// The nearest ancestor of type T in the visual tree, else in the logical tree; null if none.
        /// </summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            DependencyObject parent = element;
            while (parent != null)
            {
                parent = (parent is Visual ? VisualTreeHelper.GetParent(parent) : null) ?? LogicalTreeHelper.GetParent(parent);
                if (parent is T)
                {
                    return (T)parent;
                }
            }
            return null;
        }
    }

    public class RadComboBox : ComboBox
    {
    }

    public class RadButton : Button
    {
    }

    /// <summary>
    /// The docking host: its split containers are its items, the document host a property.
    /// </summary>
    public class RadDocking : ItemsControl
    {
        public object DocumentHost { get; set; }
        public IFlyoutBehavior FlyoutBehavior { get; set; }
    }

    public class RadSplitContainer : ItemsControl
    {
        public DockState InitialPosition { get; set; }
    }

    public class RadPaneGroup : TabControl
    {
    }

    /// <summary>
    /// A pane is a tab; selecting it activates it.
    /// </summary>
    public class RadPane : TabItem
    {
        /// <summary>
        /// IsPinned and IsActive are plain properties here rather than dependency properties as in
        /// Telerik, so they cannot be binding targets or set by styles, and changing IsPinned moves
        /// nothing on screen.
        /// </summary>
        public bool IsPinned { get; set; } = true;
        public bool IsActive { get; private set; }
        public event EventHandler Activated;

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            IsActive = true;
            Activated?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            IsActive = false;
        }
    }

    public class RadDocumentPane : RadPane
    {
    }

    public class WindowClosedEventArgs : EventArgs
    {
        public bool? DialogResult { get; set; }
        public string PromptResult { get; set; }
    }

    public class WindowPreviewClosedEventArgs : EventArgs
    {
        public bool? Cancel { get; set; }
    }

    public class DialogParameters
    {
        public object Content { get; set; }
        public object Header { get; set; }
        public object OkButtonContent { get; set; }
        public object CancelButtonContent { get; set; }
        public EventHandler<WindowClosedEventArgs> Closed { get; set; }
        public ContentControl Owner { get; set; }
    }

    public static class RadWindow
    {
        /// <summary>
        /// Asks yes, no or cancel; Closed gets true, false or null.
        /// </summary>
        public static void Confirm(DialogParameters p)
        {
            // This stub's Confirm offers Yes, No and Cancel and gives null for Cancel, whereas
            // Telerik's Confirm shows only OK and Cancel.
            MessageBoxResult r = MessageBox.Show(p.Owner as Window, p.Content + "", p.Header + "", MessageBoxButton.YesNoCancel);
            p.Closed?.Invoke(null, new WindowClosedEventArgs { DialogResult = r == MessageBoxResult.Yes ? true : r == MessageBoxResult.No ? (bool?)false : null });
        }

        /// <summary>
        /// Asks for a line of text; Closed gets whether OK was pressed and the text.
        /// </summary>
        public static void Prompt(DialogParameters p)
        {
            TextBox text = new TextBox();
            Button ok = new Button { Content = p.OkButtonContent ?? "OK", IsDefault = true };
            Button cancel = new Button { Content = p.CancelButtonContent ?? "Cancel", IsCancel = true };
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = p.Content + "" });
            panel.Children.Add(text);
            panel.Children.Add(ok);
            panel.Children.Add(cancel);
            Window window = new Window { Title = p.Header + "", Content = panel, Owner = p.Owner as Window, SizeToContent = SizeToContent.WidthAndHeight };
            ok.Click += (s, e) => window.DialogResult = true;
            bool? result = window.ShowDialog();
            p.Closed?.Invoke(window, new WindowClosedEventArgs { DialogResult = result, PromptResult = text.Text });
        }
    }
}

namespace Telerik.Windows.Controls.Docking
{
    public enum DockState
    {
        DockedLeft,
        DockedTop,
        DockedRight,
        DockedBottom,
        FloatingDockable,
        FloatingOnly
    }

    public enum FlyoutState
    {
        NotShown,
        OpeningTimer,
        OpeningAnimation,
        Opened,
        ClosingTimer,
        ClosingAnimation
    }

    public interface IFlyoutHost
    {
        FlyoutState CurrentState { get; }
        RadPane SelectedPane { get; }
        void SetSelectedPane(RadPane pane);
        void ActivatePane(RadPane pane);
        void StartOpenTimer();
        void CancelOpenTimer();
        void StartOpenAnimation();
        void StartCloseTimer();
        void CancelCloseTimer();
        void StartCloseAnimation();
    }

    public interface IFlyoutBehavior
    {
        void OnMouseEnter(IFlyoutHost host, RadPane targetPane);
        void OnMouseLeave(IFlyoutHost host);
        void OnPaneActivated(IFlyoutHost host, RadPane targetPane);
        void OnPaneDeactivated(IFlyoutHost host, RadPane targetPane);
        void OnPaneMouseLeftButtonDown(IFlyoutHost host, RadPane targetPane);
        void OnOpeningTimerTimeout(IFlyoutHost host);
        void OnClosingTimerTimeout(IFlyoutHost host);
    }

    /// <summary>
    /// Where unpinned panes fly out, in a popup; timers and animations finish at once.
    /// </summary>
    public class AutoHideArea : TabControl, IFlyoutHost
    {
        private Popup popup = new Popup { StaysOpen = true };

        public FlyoutState CurrentState { get; private set; }
        public RadPane SelectedPane { get; private set; }

        public void SetSelectedPane(RadPane pane)
        {
            SelectedPane = pane;
        }

        public void ActivatePane(RadPane pane)
        {
            SetSelectedPane(pane);
            StartOpenAnimation();
        }

        public void StartOpenTimer()
        {
            StartOpenAnimation();
        }

        public void CancelOpenTimer()
        {
            CurrentState = FlyoutState.NotShown;
        }

        public void StartOpenAnimation()
        {
            popup.IsOpen = SelectedPane != null;
            CurrentState = popup.IsOpen ? FlyoutState.Opened : FlyoutState.NotShown;
        }

        public void StartCloseTimer()
        {
            StartCloseAnimation();
        }

        public void CancelCloseTimer()
        {
            CurrentState = FlyoutState.Opened;
        }

        public void StartCloseAnimation()
        {
            popup.IsOpen = false;
            CurrentState = FlyoutState.NotShown;
        }
    }
}
