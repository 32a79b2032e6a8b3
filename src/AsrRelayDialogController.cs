/*
 * Bridges form requests and cancels arriving as TcpMessage to the edit dialog, and answers each
 * request through sendResponse or sendCancel under the request's id. OK sends the filled profile.
 * Any other close, a rejected request or a failure sends a cancel, except when the close came from
 * the client's own cancel, which gets no reply. The three state fields are touched only inside
 * actions passed to _invokeOnUi.
 */
using System;
using System.Windows.Forms;

namespace LomoType
{
	/// <summary>
	/// 在 UI 线程上为 Host 发来的 AsrFormRequest 弹出 AsrProfileEditDialog.
	/// 同一时刻最多一个对话框 (由 _dialogOpen 标记控制).
	/// </summary>
	public class AsrRelayDialogController
	{
		private readonly Action<Action> _invokeOnUi;
		private readonly Action<string> _sendResponse;
		private readonly Action<string> _sendCancel;
		private readonly Func<IWin32Window?> _getOwner;
		private readonly Func<bool> _isExiting;

		private bool _dialogOpen;
		private AsrProfileEditDialog? _dialog;
		private bool _cancelledByClient;

		public AsrRelayDialogController(
			Action<Action> invokeOnUi,
			Action<string> sendResponse,
			Action<string> sendCancel,
			Func<IWin32Window?> getOwner,
			Func<bool> isExiting)
		{
			_invokeOnUi = invokeOnUi;
			_sendResponse = sendResponse;
			_sendCancel = sendCancel;
			_getOwner = getOwner;
			_isExiting = isExiting;
		}

		public void OnRequest(TcpMessage message)
		{
			// During shutdown, requests are dropped without any reply.
			if (_isExiting()) return;
			// Parsing runs on the calling thread, and only showing the dialog is moved to the UI
			// thread.
			var request = AsrFormRelayMessage.ParseRequest(message.Text ?? "");
			_invokeOnUi(() => PopDialog(request));
		}

		public void OnCancel(TcpMessage message)
		{
			if (_isExiting()) return;
			_invokeOnUi(CloseDialog);
		}

		private void CloseDialog()
		{
			if (_dialog != null && !_dialog.IsDisposed)
			{
				// Set before Close, so the onCancel callback fired from FormClosed does not echo a
				// cancel back to the client that asked for it.
				_cancelledByClient = true;
				_dialog.Close();
			}
		}

		private void PopDialog(AsrFormRequest request)
		{
			// 单对话框门禁
			if (_dialogOpen)
			{
				// ShowDialog runs a nested message loop, so queued UI actions can reach here while
				// a dialog is open. A second request is refused with a cancel for its own id.
				_sendCancel(AsrFormRelayMessage.ToCancelJson(request.Id));
				return;
			}
			// Also covers malformed messages, where ParseRequest leaves Providers null.
			if (request.Providers == null || request.Providers.Count == 0)
			{
				_sendCancel(AsrFormRelayMessage.ToCancelJson(request.Id));
				return;
			}

			_dialogOpen = true;
			_cancelledByClient = false;
			try
			{
				// A null Form opens the dialog in new-profile mode.
				_dialog = new AsrProfileEditDialog(request.Form, request.Providers,
					onSend: result =>
					{
						var json = AsrFormRelayMessage.ToResponseJson(request.Id, result);
						_sendResponse(json);
					},
					onCancel: () =>
					{
						if (!_cancelledByClient)
							_sendCancel(AsrFormRelayMessage.ToCancelJson(request.Id));
					});
				// The using block disposes the dialog once ShowDialog returns.
				using (_dialog)
					_dialog.ShowDialog(_getOwner());
			}
			catch (Exception ex)
			{
				Logger.Error("AsrForm relay dialog failed", ex);
				if (!_cancelledByClient)
					_sendCancel(AsrFormRelayMessage.ToCancelJson(request.Id));
			}
			finally
			{
				// Reset in every outcome so the next request can open a dialog.
				_dialog = null;
				_dialogOpen = false;
				_cancelledByClient = false;
			}
		}
	}
}
