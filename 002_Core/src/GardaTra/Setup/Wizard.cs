/*
 * Builds the Windows Forms window that drives an install or uninstall. The constructor creates
 * every control, stacks them as rows in a one-column scrolling table, wires the events, and then
 * calls Render and EvaluateRequirements. Render rewrites every localized string and sets
 * visibility from the uninstall and complete states. EvaluateRequirements probes prerequisites and
 * decides whether Begin is enabled. RunSetup runs Installer.Run on a BackgroundWorker. The fields
 * working, complete, cancelRequested and message coordinate Cancel, form closing, and Begin's
 * later role as the finish button.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Core;
using GardaTra.Windows;
using GardaTra.Localization;

namespace GardaTra.Setup
{
	/// <summary>
	/// The application wizard.
	/// </summary>
	internal sealed class Wizard : Form
	{
		/// <summary>
		/// Constructs the wizard.
		/// </summary>
		/// <param name="engine">The setup engine.</param>
		/// <param name="arguments">The setup arguments.</param>
		internal Wizard(Engine engine, Arguments arguments)
		{
			// All controls are created before Font and Size are assigned below, because those
			// assignments can raise OnResize, which reads panel and launchOption.
			panel = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				AutoScroll = true,
				ColumnCount = 1,
				Padding = new Padding(24)
			};

			// The 300x111 size is only a starting value: ResizeBrandingImage recomputes it,
			// keeping width at or below 300 and height from the aspect ratio. A MaximumSize height
			// of 0 leaves height unbounded.
			appImage = new HighQualityPictureBox
			{
				Name = Messages.dV(),
				AccessibleName = Messages.l(),
				AccessibleRole = AccessibleRole.Graphic,
				TabStop = false,
				SizeMode = PictureBoxSizeMode.Zoom,
				Size = new Size(300, 111),
				MaximumSize = new Size(300, 0),
				Anchor = AnchorStyles.Top | AnchorStyles.Left
			};

			titleText = new Label { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 18, FontStyle.Bold) };
			subtitleText = new Label { AutoSize = true };
			requirementsText = new Label { AutoSize = true };
			frameworkStatus = new Label { AutoSize = true };
			webViewStatus = new Label { AutoSize = true };
			legalText = new Label { AutoSize = true };
			resultText = new Label { AutoSize = true };
			// RightToLeft.No keeps the path reading left to right regardless of the form's
			// RightToLeft setting.
			installFolderText = new TextBox { ReadOnly = true, Dock = DockStyle.Fill, RightToLeft = RightToLeft.No };
			desktopOption = new CheckBox { AutoSize = true };
			startupOption = new CheckBox { AutoSize = true };
			// This option stays hidden until a successful install shows it. Its default Checked
			// state makes the finishing Begin click launch the application.
			launchOption = new CheckBox { AutoSize = true, Checked = true, Visible = false };
			languageList = new ComboBox { Name = Messages.dv(), DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Width = 220, MaxDropDownItems = 16 };
			checkLink = new Button { AutoSize = true };
			legalLink = new Button { AutoSize = true };
			recheckButton = new Button { AutoSize = true };
			legalDocumentButton = new Button { AutoSize = true };
			begin = new Button { AutoSize = true, MinimumSize = new Size(130, 36) };
			cancel = new Button { AutoSize = true, MinimumSize = new Size(100, 36) };
			progressBar = new ProgressBar { Dock = DockStyle.Fill, Visible = false };

			this.engine = engine;
			this.arguments = arguments;

			this.Font = SystemFonts.MessageBoxFont;
			this.AutoScaleMode = AutoScaleMode.Dpi;
			StartPosition = FormStartPosition.CenterScreen;
			Size = new Size(690, 660);
			MinimumSize = new Size(560, 480);
			MaximizeBox = false;
			// The window icon is taken from the setup executable at engine.SetupLocation.
			Icon = Icon.ExtractAssociatedIcon(engine.SetupLocation);
			// Once the window is first shown, it is fitted into the working area of the screen it
			// appeared on.
			Shown += delegate { WindowLayout.Fit(this, Screen.FromControl(this).WorkingArea); WindowLayout.FitContentWidth(panel); };
			Controls.Add(panel);
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

			// Items are added and preselected before the SelectedIndexChanged handler is attached,
			// so the initial selection neither sets LanguageChosen nor re-renders. If no code
			// matches arguments.Language, nothing is selected.
			foreach (Localization.NativeLocale.Language language in Localization.NativeLocale.Languages)
			{
				languageList.Items.Add(language);
				if (language.Code == arguments.Language)
					languageList.SelectedItem = language;
			}
			// A user choice updates the arguments and the current locale, then re-renders.
			// Requirements are re-evaluated only while idle and not complete, because
			// EvaluateRequirements re-enables Begin and overwrites the result text.
			languageList.SelectedIndexChanged += delegate(object sender, EventArgs e)
			{
				Localization.NativeLocale.Language language = languageList.SelectedItem as Localization.NativeLocale.Language;
				if (language == null)
					return;

				arguments.Language = language.Code;
				arguments.LanguageChosen = true;
				Localization.NativeLocale.Current = language.Code;
				Render();
				if (!working && !complete)
					EvaluateRequirements();
			};

			// LoadBrandingImage throws SetupException on a bad resource, which aborts construction
			// of the window.
			appImage.Image = LoadBrandingImage();
			AddFullWidthRow(appImage);
			AddFullWidthRow(languageList);
			AddFullWidthRow(titleText);
			AddFullWidthRow(subtitleText);
			AddFullWidthRow(requirementsText);
			AddFullWidthRow(installFolderText);
			installFolderText.Text = engine.Plan.InstallDirectory;
			panel.SizeChanged += delegate { ResizeBrandingImage(); };

			var links = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
			links.Controls.AddRange(new Control[] { frameworkStatus, checkLink, webViewStatus, legalLink, recheckButton });
			AddFullWidthRow(links);
			checkLink.Click += delegate { Installer.OpenLink(Messages.Da()); };
			legalLink.Click += delegate { Installer.OpenLink(Messages.DA()); };
			recheckButton.Click += delegate { EvaluateRequirements(); };

			AddFullWidthRow(desktopOption);
			AddFullWidthRow(startupOption);
			AddFullWidthRow(legalText);
			AddFullWidthRow(legalDocumentButton);
			AddFullWidthRow(progressBar);
			AddFullWidthRow(resultText);
			legalDocumentButton.Click += delegate
			{
				using (LegalWindow window = new LegalWindow(arguments.Language))
					window.ShowDialog(this);
			};

			// A null option falls back to the engine's current ownership. For example, Desktop
			// null with DesktopOwned true leaves the box checked.
			desktopOption.Checked = arguments.Options.Desktop ?? engine.DesktopOwned;
			startupOption.Checked = arguments.Options.Startup ?? engine.StartupOwned;

			// With RightToLeft flow, the control added first (Cancel) sits rightmost, Begin sits
			// to its left, and the launch option sits leftmost.
			var footer = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(24, 8, 24, 12), FlowDirection = FlowDirection.RightToLeft };
			footer.Controls.Add(cancel);
			footer.Controls.Add(begin);
			footer.Controls.Add(launchOption);
			Controls.Add(footer);
			footer.SizeChanged += delegate { FitControlsToClientWidth(); };
			begin.Click += delegate
				{
					// After a successful run, Begin acts as the finish action: it optionally
					// launches the application and then closes the form.
					if (complete)
					{
						if (!arguments.Uninstall && launchOption.Checked)
						{
							// Any exception from Launch is ignored so that Close still runs.
							try
							{
								Launch();
							}
							catch
							{
							}
						}
						Close();
						return;
					}
					RunSetup();
				};
			cancel.Click += delegate
				{
					// During a run, Cancel only raises the flags; the worker's completion handler
					// closes the form. When idle, it exits with code 3.
					if (working)
					{
						cancelRequested = true;
						arguments.Options.Cancelled = true;
					}
					else
					{
						Environment.ExitCode = 3;
						Close();
					}
				};
			CancelButton = cancel;
			// Escape triggers this button through CancelButton, while DialogResult.None stops the
			// button from closing the form by itself, so the working check above decides.
			cancel.DialogResult = DialogResult.None;

			FormClosing += delegate(object sender, FormClosingEventArgs e)
			{
				// Closing during a run is vetoed and turned into a cancel request. The completion
				// handler's later Close succeeds because working is false by then.
				if (working)
				{
					cancelRequested = true;
					arguments.Options.Cancelled = true;
					e.Cancel = true;
				}
			};

			Render();
			EvaluateRequirements();
		}

		/// <summary>
		/// Adds a full-width content row with live-resize layout marked.
		/// </summary>
		/// <param name="control">The row content.</param>
		private void AddFullWidthRow(Control control)
		{
			control.Margin = new Padding(0, 0, 0, 12);
			// RowCount++ gives each control its own new row, so the order of AddFullWidthRow calls
			// is the visual order.
			panel.Controls.Add(control, 0, panel.RowCount++);
			panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		}

		/// <summary>
		/// Loads the compact icon-derived branding image.
		/// </summary>
		/// <returns>The image.</returns>
		private static Image LoadBrandingImage()
		{
			// The resource must be between 1 byte and 2 MiB, and the decoded image between 1 and
			// 2048 pixels per side; otherwise SetupException is thrown.
			using (Stream resource = typeof(Wizard).Assembly.GetManifestResourceStream(Messages.dW()))
			{
				if (resource == null || resource.Length < 1 || resource.Length > 2 * 1024 * 1024)
					throw new SetupException(Messages.aQ());

				using (Image encoded = Image.FromStream(resource, true, true))
				{
					if (encoded.Width < 1 || encoded.Height < 1 || encoded.Width > 2048 || encoded.Height > 2048)
						throw new SetupException(Messages.aQ());

					// The picture is copied into a Bitmap so its pixels can be scanned. The loops
					// find the bounding box of pixels with nonzero alpha.
					using (Bitmap source = new Bitmap(encoded))
					{
						int left = source.Width;
						int top = source.Height;
						int right = -1;
						int bottom = -1;
						for (int y = 0; y < source.Height; ++y)
							for (int x = 0; x < source.Width; ++x)
								if (source.GetPixel(x, y).A != 0)
								{
									left = Math.Min(left, x);
									top = Math.Min(top, y);
									right = Math.Max(right, x);
									bottom = Math.Max(bottom, y);
								}
						// A fully transparent image leaves right at -1, below left, so it is
						// rejected.
						if (right < left || bottom < top)
							throw new SetupException(Messages.aQ());
						// FromLTRB treats right and bottom as exclusive, hence +1. For example,
						// opaque pixels spanning x 20..235 and y 40..215 crop to 216x176. The
						// clone is the image later released in Dispose.
						return source.Clone(Rectangle.FromLTRB(left, top, right + 1, bottom + 1), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					}
				}
			}
		}

		/// <summary>
		/// Scales the image from the original to the live content width.
		/// </summary>
		private void ResizeBrandingImage()
		{
			if (appImage.Image == null || panel.ClientSize.Width < 1)
				return;

			// Available width is the client width minus padding (48), the scrollbar width and 4.
			// For example, 642 - 48 - 17 - 4 = 573, capped at 300, which gives a 216x176 image a
			// height of round(300*176/216) = 244.
			int availableWidth = Math.Max(1, panel.ClientSize.Width - panel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
			int width = Math.Max(1, Math.Min(appImage.MaximumSize.Width, availableWidth));
			Size desired = new Size(width, Math.Max(1, (int)Math.Round((double)width * appImage.Image.Height / appImage.Image.Width)));
			// Size is assigned only when it differs, which avoids a redundant layout pass on every
			// resize.
			if (appImage.Size != desired)
				appImage.Size = desired;
		}

		/// <summary>
		/// Applies live-resize layout constraints.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			FitControlsToClientWidth();
			// The null check is needed because OnResize can run before the constructor assigns
			// panel.
			if (panel != null)
			{
				WindowLayout.FitContentWidth(panel);
				ResizeBrandingImage();
			}
		}

		/// <summary>
		/// Keeps the footer controls independent of their initial calculated width.
		/// </summary>
		private void FitControlsToClientWidth()
		{
			// The host is the footer once the constructor has added launchOption to it; before
			// that, nothing is fitted.
			if (launchOption == null)
				return;
			Control host = launchOption.Parent;
			if (host == null)
				return;

			foreach (Control control in host.Controls)
			{
				// Each footer control's width is capped at the footer client width minus the
				// footer padding and its own margins. A larger MinimumSize, such as Begin's 130,
				// is shrunk so it never exceeds that cap. A height of 0 leaves height unbounded.
				int width = Math.Max(1, host.ClientSize.Width - host.Padding.Horizontal - control.Margin.Horizontal);
				if (control.MinimumSize.Width > width)
					control.MinimumSize = new Size(width, control.MinimumSize.Height);
				Size desired = new Size(width, 0);
				if (control.MaximumSize != desired)
					control.MaximumSize = desired;
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The cropped branding bitmap belongs to this form. It is detached from the picture
			// box before disposal so the box never holds a disposed image.
			if (disposing && appImage.Image != null)
			{
				Image image = appImage.Image;
				appImage.Image = null;
				image.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Renders all text.
		/// </summary>
		private void Render()
		{
			string language = arguments.Language;
			// Text is set first because the title reuses it, followed by the configured version.
			Text = Localizer.Text(arguments.Uninstall ? Messages.Dd() : Messages.cy(), language);
			titleText.Text = Text + Messages.cP() + engine.Config.version;
			Localization.NativeLocale.Apply(this, language);
			// appImage is forced back to left-to-right after NativeLocale.Apply has processed the
			// whole form.
			appImage.RightToLeft = RightToLeft.No;
			languageList.AccessibleName = Localization.NativeLocale.Text(Messages.dw(), Messages.dX(), language);
			appImage.AccessibleDescription = Localization.NativeLocale.Text(Messages.dx(), Messages.dY(), language);
			subtitleText.Text = Localizer.Text(arguments.Uninstall ? Messages.DE() : Messages.DC(), language);
			requirementsText.Text = Localizer.Text(Messages.De(), language);
			desktopOption.Text = Localizer.Text(Messages.DF(), language);
			startupOption.Text = Localizer.Text(Messages.Bo(), language);
			launchOption.Text = Localizer.Text(Messages.Dk(), language);
			checkLink.Text = Localizer.Text(Messages.DI(), language);
			legalLink.Text = Localizer.Text(Messages.Di(), language);
			recheckButton.Text = Localizer.Text(Messages.Dg(), language);
			legalText.Text = Localizer.Text(Messages.DD(), language) + Environment.NewLine +
				Environment.NewLine + Localizer.Text(Messages.DL(), language);
			// For one release mode, the second paragraph of the legal text is replaced by a
			// NativeLocale string.
			if (engine.Config.releaseMode == Messages.Bs())
				legalText.Text = Localizer.Text(Messages.DD(), language) + Environment.NewLine +
					Environment.NewLine + Localization.NativeLocale.Text(Messages.dy(), Messages.dZ(), language);
			legalDocumentButton.Text = Localization.NativeLocale.Text(Messages.dz(), Messages.EA(), language);
			// Begin's label chooses between three texts: the finish text once complete, otherwise
			// the uninstall or install text.
			begin.Text = Localizer.Text(complete ? Messages.DK() : arguments.Uninstall ? Messages.DJ() : Messages.DH(), language);
			cancel.Text = Localizer.Text(Messages.Dj(), language);
			// Options and requirement controls are hidden during uninstall and after completion.
			desktopOption.Visible = startupOption.Visible = !arguments.Uninstall && !complete;
			frameworkStatus.Visible = webViewStatus.Visible = checkLink.Visible = legalLink.Visible = recheckButton.Visible = !arguments.Uninstall && !complete;
			// Relayout is needed because the new strings can change control sizes.
			OnResize(EventArgs.Empty);
		}

		/// <summary>
		/// Evaluates whether installation can begin.
		/// </summary>
		private void EvaluateRequirements()
		{
			Requirements requirements = Requirements.Probe(arguments.Image);
			string language = arguments.Language;
			frameworkStatus.Text = Localizer.Text(Messages.Dh(), language) + Messages.Ea() +
				Localizer.Text(requirements.FrameworkReady ? Messages.Dc() : Messages.DG(), language);
			webViewStatus.Text = Localizer.Text(Messages.Df(), language) + Messages.Ea() +
				Localizer.Text(requirements.WebViewReady ? Messages.Dc() : Messages.DG(), language);
			frameworkStatus.ForeColor = requirements.FrameworkReady ? Color.DarkGreen : Color.DarkRed;
			webViewStatus.ForeColor = requirements.WebViewReady ? Color.DarkGreen : Color.DarkRed;
			// Uninstall is never blocked by missing prerequisites.
			begin.Enabled = arguments.Uninstall || requirements.Ready;
			// Result text precedence is: the stored failure message from the last run, then unmet
			// requirements (install only), then the application being in use, then a startup
			// conflict, and otherwise the unlocalized Messages.D().
			if (message != null)
				resultText.Text = Localizer.Text(message, language);
			else if (!arguments.Uninstall && !requirements.Ready)
				resultText.Text = Localizer.Text(Messages.Bu(), language);
			else if (engine.IsInUse())
				resultText.Text = Localizer.Text(Messages.Bt(), language);
			else if (engine.StartupConflict)
				resultText.Text = Localizer.Text(Messages.Bo(), language);
			else
				resultText.Text = Messages.D();
		}

		/// <summary>
		/// Launches the installed application.
		/// </summary>
		private void Launch()
		{
			// When the plan sets SkipLaunch, no launch is attempted.
			if (engine.Plan.SkipLaunch)
				return;

			try
			{
				// UseShellExecute lets the shell start the installed executable.
				Process.Start(new ProcessStartInfo(engine.Plan.ExecutablePath)
					{ UseShellExecute = true });
			}
			catch
			{
				// A launch failure is reported in an information box and is not rethrown.
				MessageBox.Show(Localizer.Text(Messages.cY(), arguments.Language), Messages.l(),
					MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// Performs setup on a background thread.
		/// </summary>
		private void RunSetup()
		{
			// The checkbox states are copied into the options before the run. Cancelled and
			// message are reset so a previous cancel or error does not carry over.
			arguments.Options.Startup = startupOption.Checked;
			arguments.Options.Desktop = desktopOption.Checked;
			arguments.Options.Cancelled = false;
			message = null;
			working = true;
			begin.Enabled = false;
			languageList.Enabled = false;
			desktopOption.Enabled = startupOption.Enabled = recheckButton.Enabled = false;
			progressBar.Visible = true;
			progressBar.Value = 0;

			// The worker is created on the UI thread, so ProgressChanged and RunWorkerCompleted
			// run there and may touch controls.
			BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
			worker.DoWork += delegate(object sender, DoWorkEventArgs e)
			{
				// Installer.Run returns the exit code, and its callback forwards each percent and
				// text pair as a progress report.
				e.Result = Installer.Run(engine, arguments,
					delegate(int percent, string text) { worker.ReportProgress(percent, text); });
			};
			worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
			{
				progressBar.Value = e.ProgressPercentage;
				resultText.Text = Localizer.Text(Convert.ToString(e.UserState), arguments.Language);
			};
			worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
			{
				working = false;
				// An exception from DoWork maps to exit code 8. LogFailure is called for every
				// outcome, including 0.
				int exitCode = e.Error == null ? (int)e.Result : 8;
				Installer.LogFailure(engine, exitCode, Installer.LastError);
				Environment.ExitCode = exitCode;
				if (exitCode == 0)
				{
					// complete is set before Render so that Render switches Begin to the finish
					// text and hides the options.
					complete = true;
					progressBar.Value = 100;
					resultText.Text = Localizer.Text(Messages.By(), arguments.Language);
					launchOption.Visible = !arguments.Uninstall;
					cancel.Visible = false;
					Render();
					begin.Enabled = true;
				}
				else
				{
					// The message is kept so later EvaluateRequirements calls keep showing this
					// failure, with a generic text as fallback.
					message = Installer.LastError ?? Messages.cY();
					resultText.Text = Localizer.Text(message, arguments.Language);
					begin.Enabled = true;
					languageList.Enabled = true;
					desktopOption.Enabled = startupOption.Enabled = recheckButton.Enabled = true;
				}
				worker.Dispose();
				// A Cancel or close request made during the run is carried out only now.
				if (cancelRequested)
					Close();
			};
			worker.RunWorkerAsync();
		}

		private readonly Engine engine;
		private readonly Arguments arguments;
		private readonly TableLayoutPanel panel;
		private readonly PictureBox appImage;
		private readonly Label titleText;
		private readonly Label subtitleText;
		private readonly Label requirementsText;
		private readonly Label frameworkStatus;
		private readonly Label webViewStatus;
		private readonly Label legalText;
		private readonly Label resultText;
		private readonly TextBox installFolderText;
		private readonly CheckBox desktopOption;
		private readonly CheckBox startupOption;
		private readonly CheckBox launchOption;
		private readonly ComboBox languageList;
		private readonly Button checkLink;
		private readonly Button legalLink;
		private readonly Button recheckButton;
		private readonly Button legalDocumentButton;
		private readonly Button begin;
		private readonly Button cancel;
		private readonly ProgressBar progressBar;
		/// <summary>
		/// True from RunSetup until the worker completes.
		/// </summary>
		private bool working;
		/// <summary>
		/// Set only after a successful run and never reset.
		/// </summary>
		private bool complete;
		/// <summary>
		/// Set when Cancel or closing is requested during a run.
		/// </summary>
		private bool cancelRequested;
		/// <summary>
		/// The last failure text, shown in preference to other statuses.
		/// </summary>
		private string message;

		/// <summary>
		/// A picture box which interpolates the compact source icon for all zoom levels.
		/// </summary>
		private sealed class HighQualityPictureBox : PictureBox
		{
			protected override void OnPaint(PaintEventArgs e)
			{
				// High-quality bicubic interpolation, pixel offset and compositing are set before
				// base painting, so the zoomed branding image is drawn at this quality.
				e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
				e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
				base.OnPaint(e);
			}
		}
	}
}
