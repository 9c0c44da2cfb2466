/*
 * Shows a popup with a title, a message and an emoji icon, coloring the title and OK button by
 * message type; tapping OK closes it.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.Resources;

namespace jalsaTix.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MessagePopup : Popup
{
	public enum MessageType
	{
		Error,
		Success,
		Info,
		Warning
	}

	/// <summary>
	/// Info, and any value outside Error, Success and Warning, falls to the default branch and gets
	/// the blue info styling.
	/// </summary>
	public MessagePopup(string title, string message, MessageType type = MessageType.Info)
	{
		// This must run first so the labels and button declared in XAML exist before their
		// properties are set.
		InitializeComponent();

		// Imposta il titolo e il messaggio
		TitleLabel.Text = title;
		MessageLabel.Text = message;

		// Imposta l'icona e il colore in base al tipo di messaggio
		switch (type)
		{
			case MessageType.Error:
				IconLabel.Text = "❌";
				TitleLabel.TextColor = Colors.Red;
				OkButton.BackgroundColor = Color.FromArgb("#F44336");
				break;
			case MessageType.Success:
				IconLabel.Text = "✅";
				TitleLabel.TextColor = Color.FromArgb("#4CAF50");
				OkButton.BackgroundColor = Color.FromArgb("#4CAF50");
				break;
			case MessageType.Warning:
				IconLabel.Text = "⚠\uFE0F";
				TitleLabel.TextColor = Color.FromArgb("#FF9800");
				OkButton.BackgroundColor = Color.FromArgb("#FF9800");
				break;
			default:
				IconLabel.Text = "ℹ\uFE0F";
				TitleLabel.TextColor = Color.FromArgb("#2196F3");
				OkButton.BackgroundColor = Color.FromArgb("#2196F3");
				break;
		}
	}

	/// <summary>
	/// Any OK tap dismisses the popup, whatever the message type.
	/// </summary>
	private async void OnOkClicked(object sender, EventArgs e)
	{
		await CloseAsync();
	}
}
