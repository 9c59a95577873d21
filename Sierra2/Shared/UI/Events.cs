using System.Windows.Media;

namespace Sierra2.Shared.UI
{
	public interface IHandle<T>
	{
		void Handle(T message);
	}

	/// <summary>
	/// Opens or closes the config pane; ToggleOpenClose flips it and IsOpen is then ignored.
	/// </summary>
	public class OpenConfigEvent
	{
		public bool IsOpen { get; set; }
		public bool ToggleOpenClose { get; set; }
	}

	public class ChangeSkinsEvent
	{
		public string Path { get; set; }
	}

	public class ChangeFontEvent
	{
		public Color FontColor { get; set; }
	}

	public class CloseAppEvent
	{
		public bool IsClose { get; set; }
	}

	public class RefreshUIEvent
	{
	}
}
