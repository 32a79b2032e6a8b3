/*
 * Shows a modal WinForms dialog that edits an ASR profile against a caller-supplied list of
 * provider schemas. Picking a provider fills in a default name and endpoint, then rebuilds the
 * model picker and the credential text boxes, and LayoutFields stacks the controls and sizes the
 * window. All edits go to the working copy Result. OK writes the controls back into it and calls
 * onSend, and any other close calls onCancel. The _closed flag lets only the first of those two
 * callbacks run. The constructor relies on order: BuildForm first, then a provider selection made
 * while _initialized is still false, then _initialized set to true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LomoType
{
	public class AsrProfileEditDialog : Form
	{
		/// <summary>
		/// Holds a clone of the edited profile, or a new profile, so the caller's object is never
		/// changed by the dialog.
		/// </summary>
		public AsrProfile Result { get; private set; }
		private IReadOnlyList<ModelOptionSchema> _currentModels = new List<ModelOptionSchema>();
		private readonly Action<AsrProfile> _onSend;
		private readonly Action _onCancel;
		private bool _closed;
		private readonly IReadOnlyList<ProviderSchema> _providers;

		/// <summary>
		/// The hosted TextBox is this much narrower than its rounded field, so inputs are 420 - 18
		/// = 402 wide.
		/// </summary>
		private const int InputOverhead = 18;
		private const int LeftMargin = 24;
		private const int FieldW = 420;
		private const int BtnW = 110;
		private const int CancelBtnW = 75;
		private const int BtnH = 30;
		private const int BtnGap = 10;
		private const int RightMargin = 24;

		private ComboBox _providerCombo = null!;
		private Label _modelLabel = null!;
		private ComboBox _modelCombo = null!;
		private TextBox _modelTextBox = null!;
		private RoundedInputPanel _modelField = null!;
		private bool _currentModelIsFreeText;
		private Label _nameLabel = null!;
		private TextBox _nameBox = null!;
		private RoundedInputPanel _nameField = null!;
		private Label _epLabel = null!;
		private TextBox _endpointBox = null!;
		private RoundedInputPanel _endpointField = null!;
		private Panel _credPanel = null!;
		private RoundedButton _okBtn = null!;
		private RoundedButton _cancelBtn = null!;
		private bool _isEdit;
		/// <summary>
		/// Stays false during construction, so the first provider selection fills defaults without
		/// wiping the edited profile's credentials and model.
		/// </summary>
		private bool _initialized;

		public AsrProfileEditDialog(AsrProfile? editingProfile, IReadOnlyList<ProviderSchema> providers,
			Action<AsrProfile> onSend, Action onCancel)
		{
			Result = editingProfile?.Clone() ?? new AsrProfile();
			_isEdit = editingProfile != null;
			_providers = providers;
			_onSend = onSend;
			_onCancel = onCancel;
			BuildForm();
			// Closing by the title bar also ends here. After a send, _closed turns this into a
			// no-op.
			FormClosed += (_, __) => FireCancel();
			if (editingProfile != null)
			{
				var idx = IndexOfProvider(Result.Provider);
				// A provider id that is not in the list falls back to the first provider.
				_providerCombo.SelectedIndex = idx >= 0 ? idx : 0;
			}
			else
			{
				// Assigning SelectedIndex raises SelectedIndexChanged, which fills the name,
				// endpoint, model and credential fields.
				_providerCombo.SelectedIndex = _providers.Count > 0 ? 0 : -1;
			}
			// These are set after SelectedIndex on purpose: the handler above has already written
			// the provider defaults, and for an edited profile these lines replace them with the
			// profile's own values; a new profile keeps the defaults.
			if (_isEdit)
			{
				_nameBox.Text = Result.Name;
				_endpointBox.Text = Result.Endpoint;
			}
			if (_providerCombo.SelectedIndex >= 0)
				RebuildCredentialFields();
			_initialized = true;
			// An existing profile cannot switch provider.
			if (_isEdit)
				_providerCombo.Enabled = false;
		}

		private int IndexOfProvider(string providerId)
		{
			for (var i = 0; i < _providers.Count; i++)
				if (_providers[i].Id == providerId)
					return i;
			return -1;
		}

		/// <summary>
		/// An endpoint equal to any provider's default counts as untouched, so switching provider
		/// replaces it. Empty defaults never match.
		/// </summary>
		private bool IsAnyDefaultEndpoint(string endpoint)
		{
			foreach (var schema in _providers)
				if (!string.IsNullOrEmpty(schema.DefaultEndpoint) && schema.DefaultEndpoint == endpoint)
					return true;
			return false;
		}

		/// <summary>
		/// A name counts as generated when it is empty or is a display name plus a space and an
		/// integer. With display name "Alpha", "Alpha 1" and "Alpha 12" match, while "Alpha" and
		/// "Alpha x" do not.
		/// </summary>
		private bool IsDefaultName(string name)
		{
			if (string.IsNullOrEmpty(name)) return true;
			foreach (var schema in _providers)
			{
				var prefix = schema.DisplayName + " ";
				if (name.StartsWith(prefix) && name.Length > prefix.Length &&
					int.TryParse(name.Substring(prefix.Length), out _))
					return true;
			}
			return false;
		}

		private void BuildForm()
		{
			Text = Strings.Get("asr_dialog_title");
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			TopMost = true;

			Font = UiTheme.CreateBase();
			BackColor = UiTheme.Background;

			var inputW = FieldW - InputOverhead;

			// Provider
			var providerLabel = new Label { Text = Strings.Get("asr_label_provider"), Location = new Point(LeftMargin, 20), AutoSize = true };
			Controls.Add(providerLabel);
			_providerCombo = new ComboBox
			{
				Location = new Point(LeftMargin, 44),
				Size = new Size(FieldW, 24),
				DropDownStyle = ComboBoxStyle.DropDownList
			};
			for (var i = 0; i < _providers.Count; i++)
				_providerCombo.Items.Add(_providers[i].DisplayName);
			// Starting at -1 ensures the constructor's assignment is a real change and raises the
			// handler.
			_providerCombo.SelectedIndex = -1;
			_providerCombo.SelectedIndexChanged += (_, __) =>
			{
				if (_providerCombo.SelectedIndex < 0) return;
				// After construction, a provider switch wipes the name, endpoint, credentials and
				// model, so nothing carries over from the old provider. The default checks below
				// then see empty text and fill in the new provider's defaults.
				if (_initialized)
				{
					_nameBox.Text = "";
					_endpointBox.Text = "";
					ClearAllCredentials(Result);
					Result.Model = "";
				}
				var schema = _providers[_providerCombo.SelectedIndex];
				if (string.IsNullOrEmpty(_endpointBox.Text) || IsAnyDefaultEndpoint(_endpointBox.Text))
					_endpointBox.Text = schema.DefaultEndpoint;
				if (string.IsNullOrEmpty(_nameBox.Text) || IsDefaultName(_nameBox.Text))
					_nameBox.Text = schema.DisplayName + " 1";
				// The model picker is rebuilt before the credentials, and RebuildModelCombo also
				// re-runs LayoutFields.
				RebuildModelCombo();
				RebuildCredentialFields();
			};
			Controls.Add(_providerCombo);

			// Model dropdown (for providers with enumerable models)
			_modelLabel = new Label { Text = Strings.Get("asr_label_model"), AutoSize = true };
			_modelCombo = new ComboBox
			{
				Size = new Size(FieldW, 24),
				DropDownStyle = ComboBoxStyle.DropDownList
			};
			Controls.Add(_modelLabel);
			Controls.Add(_modelCombo);

			// Model free-text (for providers with FreeTextModel)
			_modelTextBox = new TextBox { Width = inputW };
			_modelField = new RoundedInputPanel(_modelTextBox, Font);
			Controls.Add(_modelField);

			// Name
			_nameLabel = new Label { Text = Strings.Get("asr_label_name"), AutoSize = true };
			Controls.Add(_nameLabel);
			_nameBox = new TextBox { Width = inputW };
			_nameField = new RoundedInputPanel(_nameBox, Font);
			Controls.Add(_nameField);

			// Endpoint
			_epLabel = new Label { Text = "Endpoint", AutoSize = true };
			Controls.Add(_epLabel);
			_endpointBox = new TextBox { Width = inputW };
			_endpointField = new RoundedInputPanel(_endpointBox, Font);
			Controls.Add(_endpointField);

			// Dynamic credential panel
			_credPanel = new Panel { Size = new Size(FieldW, 180), BackColor = UiTheme.Background };
			Controls.Add(_credPanel);

			// Buttons
			_okBtn = new RoundedButton { Text = Strings.Get("asr_send_button"), Size = new Size(BtnW, BtnH), AccentFill = UiTheme.AccentGreen };
			_cancelBtn = new RoundedButton { Text = Strings.Get("asr_cancel_button"), Size = new Size(CancelBtnW, BtnH) };
			_okBtn.Click += (_, __) => OnSave();
			_cancelBtn.Click += (_, __) => { FireCancel(); Close(); };
			Controls.Add(_okBtn);
			Controls.Add(_cancelBtn);
			AcceptButton = _okBtn;
			CancelButton = _cancelBtn;

			LayoutFields();
		}

		/// <summary>
		/// Positions are derived top-down from y = 80. With no model row, the name label sits at 80
		/// and its field at 104, the endpoint label at 140 and its field at 164, the credential
		/// panel at 200, and the buttons at 390. That gives a client area of 468 by 436, with OK at
		/// x 334 and Cancel at x 249. A model row pushes everything down by 60.
		/// </summary>
		private void LayoutFields()
		{
			var y = 80;
			var showModelCombo = _modelCombo.Items.Count > 0;
			var hasModel = showModelCombo || _currentModelIsFreeText;
			_modelLabel.Visible = hasModel;
			_modelCombo.Visible = showModelCombo;
			_modelField.Visible = _currentModelIsFreeText;
			if (hasModel)
			{
				_modelLabel.Location = new Point(LeftMargin, y); y += 24;
				if (showModelCombo)
					_modelCombo.Location = new Point(LeftMargin, y);
				else
					_modelField.Location = new Point(LeftMargin, y);
				y += 36;
			}
			_nameLabel.Location = new Point(LeftMargin, y); y += 24;
			_nameField.Location = new Point(LeftMargin, y); y += 36;
			_epLabel.Location = new Point(LeftMargin, y); y += 24;
			_endpointField.Location = new Point(LeftMargin, y); y += 36;
			_credPanel.Location = new Point(LeftMargin, y); y += 190;
			var clientW = LeftMargin + FieldW + RightMargin;
			_okBtn.Location = new Point(clientW - RightMargin - BtnW, y);
			_cancelBtn.Location = new Point(clientW - RightMargin - BtnW - BtnGap - CancelBtnW, y);
			ClientSize = new Size(clientW, y + BtnH + 16);
		}

		/// <summary>
		/// A free-text provider takes precedence over a model list. Its box shows Result.Model, or
		/// the schema's DefaultModel when that is empty. For a list, the entry whose Id equals
		/// Result.Model is selected, otherwise the first entry.
		/// </summary>
		private void RebuildModelCombo()
		{
			_modelCombo.Items.Clear();
			_currentModels = new List<ModelOptionSchema>();
			_currentModelIsFreeText = false;
			if (_providerCombo.SelectedIndex < 0) { LayoutFields(); return; }

			var schema = _providers[_providerCombo.SelectedIndex];
			if (schema.FreeTextModel)
			{
				_currentModelIsFreeText = true;
				var model = Result.Model;
				if (string.IsNullOrEmpty(model)) model = schema.DefaultModel;
				_modelTextBox.Text = model;
			}
			else if (schema.Models != null && schema.Models.Count > 0)
			{
				_currentModels = schema.Models;
				foreach (var m in schema.Models)
					_modelCombo.Items.Add(m.Label);
				var selIndex = 0;
				for (var i = 0; i < schema.Models.Count; i++)
				{
					if (schema.Models[i].Id == Result.Model) { selIndex = i; break; }
				}
				_modelCombo.SelectedIndex = selIndex;
			}
			LayoutFields();
		}

		/// <summary>
		/// Two checks keep the dialog open with a message: no provider chosen, or an endpoint
		/// containing both '{' and '}', such as "ab{x}cd".
		/// </summary>
		private void OnSave()
		{
			if (_providerCombo.SelectedIndex < 0)
			{
				MessageBox.Show(Strings.Get("asr_select_provider_msg"), Strings.Get("asr_hint_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			var schema = _providers[_providerCombo.SelectedIndex];
			Result.Provider = schema.Id;
			Result.Name = _nameBox.Text.Trim();
			Result.Endpoint = _endpointBox.Text.Trim();
			if (Result.Endpoint.IndexOf('{') >= 0 && Result.Endpoint.IndexOf('}') >= 0)
			{
				MessageBox.Show(Strings.Get("asr_endpoint_placeholder_msg"), Strings.Get("asr_hint_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// Credentials are cleared first, so keys the current provider does not show end up
			// empty. Only boxes whose Tag holds a non-empty key are copied back. Their text is not
			// trimmed, unlike the name and endpoint.
			ClearAllCredentials(Result);
			foreach (Control c in _credPanel.Controls)
			{
				if (c is RoundedInputPanel rp && rp.Hosted is TextBox tb && tb.Tag is string key && key.Length > 0)
					SetCredentialField(Result, key, tb.Text);
			}
			// The combo index maps to _currentModels, which RebuildModelCombo filled in the same
			// order as the combo items.
			if (schema.FreeTextModel)
				Result.Model = _modelTextBox.Text.Trim();
			else if (_modelCombo.Visible && _modelCombo.SelectedIndex >= 0 && _currentModels.Count > 0)
				Result.Model = _modelCombo.SelectedIndex < _currentModels.Count ? _currentModels[_modelCombo.SelectedIndex].Id : "";
			else
				Result.Model = "";

			// FireSend sets _closed before the dialog closes (setting DialogResult closes a modal
			// dialog at once under Mono), so the FormClosed handler does not also send a cancel.
			FireSend();
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Unknown keys are ignored, so a schema field with any other key is shown but never
		/// stored.
		/// </summary>
		private static void SetCredentialField(AsrProfile p, string key, string value)
		{
			switch (key)
			{
				case "appKey": p.AppKey = value; break;
				case "accessKey": p.AccessKey = value; break;
				case "resourceId": p.ResourceId = value; break;
				case "apiKey": p.ApiKey = value; break;
				case "token": p.Token = value; break;
			}
		}

		private static string GetCredentialField(AsrProfile p, string key)
		{
			return key switch
			{
				"appKey" => p.AppKey ?? "",
				"accessKey" => p.AccessKey ?? "",
				"resourceId" => p.ResourceId ?? "",
				"apiKey" => p.ApiKey ?? "",
				"token" => p.Token ?? "",
				_ => ""
			};
		}

		private static void ClearAllCredentials(AsrProfile p)
		{
			p.AppKey = "";
			p.AccessKey = "";
			p.ResourceId = "";
			p.ApiKey = "";
			p.Token = "";
		}

		/// <summary>
		/// FireSend and FireCancel share _closed, so whichever runs first wins and the other does
		/// nothing.
		/// </summary>
		private void FireSend()
		{
			if (_closed) return;
			_closed = true;
			_onSend?.Invoke(Result);
		}

		private void FireCancel()
		{
			if (_closed) return;
			_closed = true;
			_onCancel?.Invoke();
		}

		/// <summary>
		/// Each schema field gets a label and a boxed TextBox, 56 pixels per row. The box starts
		/// with Result's current value, or the field's Default when that value is empty. The field
		/// key goes in Tag so OnSave can map the text back.
		/// </summary>
		private void RebuildCredentialFields()
		{
			// Disposing a field removes it from the panel and frees its window handle.
			while (_credPanel.Controls.Count > 0)
				_credPanel.Controls[0].Dispose();
			if (_providerCombo.SelectedIndex < 0) return;
			var schema = _providers[_providerCombo.SelectedIndex];
			var fields = schema.CredentialFields;
			if (fields == null) return;
			var y = 0;
			for (var i = 0; i < fields.Count; i++)
			{
				var f = fields[i];
				var lbl = new Label { Text = f.Label, Location = new Point(0, y), AutoSize = true };
				_credPanel.Controls.Add(lbl);
				y += 24;
				var value = GetCredentialField(Result, f.Key);
				if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(f.Default))
					value = f.Default;
				var tb = new TextBox
				{
					Width = _credPanel.Width - InputOverhead,
					Text = value,
					Tag = f.Key,
					UseSystemPasswordChar = false
				};
				var panel = new RoundedInputPanel(tb, Font);
				panel.Location = new Point(0, y);
				_credPanel.Controls.Add(panel);
				y += 32;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Disposes the font that BuildForm created with UiTheme.CreateBase, and ignores
				// any error while doing so.
				try { Font?.Dispose(); }
				catch { /* ignore */ }
			}
			base.Dispose(disposing);
		}
	}
}
