/*
 * Keeps a cloned, retitled copy of the form's working item for the row preview and refreshes it
 * 120 ms after the last PreviewChanged. The constructor refreshes once without raising Changed.
 * Each later change restarts a one-shot dispatcher timer, so a burst of changes produces one
 * refresh followed by Changed. Detach unsubscribes and stops the timer.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels.Forms;
using Microsoft.Maui.Dispatching;

namespace jalsaTix.Services.Forms
{
	/// <summary>
	/// Лента предпросмотра строки плитки для одного открытого
	/// представления формы.
	/// </summary>
	public sealed class RecordPreviewFeed
	{
		private const int RefreshDelayMs = 120;
		private readonly IRecordPreviewSource _source;
		private readonly IDispatcherTimer _timer;
		private bool _detached;

		public RecordPreviewFeed(IRecordPreviewSource source)
		{
			_source = source;

			// Needs Application.Current to exist when the feed is created.
			_timer = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
			_timer.Interval = TimeSpan.FromMilliseconds(RefreshDelayMs);
			_timer.IsRepeating = false;
			_timer.Tick += OnTimerTick;

			_source.Form.PreviewChanged += OnPreviewChanged;
			Refresh();
		}

		public BaseItem Current { get; private set; }
		public bool IsPlaceholder { get; private set; }

		/// <summary>Событие для тех адаптеров представления, для которых
		/// удобнее подписка, чем передача делегата.</summary>
		public event EventHandler Changed;

		public void Detach()
		{
			if (_detached)
			{
				return;
			}

			_detached = true;
			_source.Form.PreviewChanged -= OnPreviewChanged;
			_timer.Stop();
			_timer.Tick -= OnTimerTick;
		}

		private void OnPreviewChanged(object sender, EventArgs e)
		{
			if (_detached)
			{
				return;
			}

			// Restarting the timer moves the refresh back each time: changes at 0, 50 and 100 ms
			// give a single refresh at about 220 ms.
			_timer.Stop();
			_timer.Start();
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			_timer.Stop();
			Refresh();
			// Changed is raised even when Refresh kept the previous copy.
			Changed?.Invoke(this, EventArgs.Empty);
		}

		private void Refresh()
		{
			// If the working item cannot be cloned into a BaseItem, Current and IsPlaceholder keep
			// their previous values.
			BaseItem copy = (_source.WorkingItem as ICloneable)?.Clone() as BaseItem;
			if (copy == null)
			{
				return;
			}

			RecordFormState state = _source.Form;
			RowPreviewTitle title = RowPreviewDecision.ResolveTitle(
				copy.Text,
				state.IsNew,
				state.Title);

			// Only the copy gets the resolved title, and the working item stays unchanged.
			copy.Text = title.Text;
			Current = copy;
			IsPlaceholder = title.IsPlaceholder;
		}
	}
}
