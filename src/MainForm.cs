/*
 * Builds the window in code as one flowing row of controls and keeps a single Manager for the
 * window's whole life. Changes to scales and inverts go straight to the running InputClient, and
 * action buttons hand themselves to grabAction. The Start button either starts a session with the
 * current settings or stops the running one. Log lines and the stopped notice can arrive on other
 * threads, so both are marshalled to the window thread, and closing the window stops any session.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoCapture
{
	/// <summary>
	/// The window: sensor type, scales and inverts, action bindings, Start/Stop and the log.
	/// </summary>
	public class MainForm : Form
	{
		private Manager manager = new Manager();
		private FlowLayoutPanel panel = new FlowLayoutPanel();
		private ComboBox typeBox = new ComboBox();
		private TrackBar[] scaleBars = new TrackBar[3];
		private CheckBox[] invertBoxes = new CheckBox[3];
		private CheckBox trackIRFixBox = new CheckBox();
		private Button startButton = new Button();
		private TextBox logBox = new TextBox();

		public MainForm()
		{
			Text = "VideoCapture";
			ClientSize = new Size(560, 500);
			panel.Dock = DockStyle.Fill;
			Controls.Add(panel);

			typeBox.DropDownStyle = ComboBoxStyle.DropDownList;
			// The names come in declaration order and the enum has the default values 0 to 5, so
			// SelectedIndex equals the SensorParamsType value that readParams passes on as type.
			typeBox.Items.AddRange(Enum.GetNames(typeof(SensorParams.SensorParamsType)));
			typeBox.SelectedIndex = 0;
			add(typeBox, 160);
			trackIRFixBox.Text = "TrackIR fix";
			add(trackIRFixBox, 360);

			string[] axes = { "X", "Y", "Z" };
			for (int i = 0; i < 3; i++)
			{
				add(new Label { Text = axes[i] + " scale", TextAlign = ContentAlignment.MiddleLeft }, 60);
				// The range 0 to 100 feeds MouseInput.factor, which gives factors 1 to 5; for
				// example, 50 gives 1 + 50/25 = 3.
				scaleBars[i] = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 25 };
				scaleBars[i].ValueChanged += paramsChanged;
				add(scaleBars[i], 380);
				invertBoxes[i] = new CheckBox { Text = "Invert" };
				invertBoxes[i].CheckedChanged += paramsChanged;
				add(invertBoxes[i], 80);
			}

			foreach (InputClient.ACTION action in Enum.GetValues(typeof(InputClient.ACTION)))
			{
				Button button = new Button { Text = action.ToString() };
				// The foreach variable is fresh on each pass, so each button's handler keeps its
				// own action.
				button.Click += delegate { manager.inputClient.grabAction(button, action); };
				add(button, 125);
			}

			startButton.Text = "Start";
			startButton.Click += startStop;
			add(startButton, 125);
			logBox.Multiline = true;
			logBox.ReadOnly = true;
			logBox.ScrollBars = ScrollBars.Vertical;
			logBox.Height = 200;
			add(logBox, 540);

			manager.logged += log;
			manager.stopped += delegate { BeginInvoke((MethodInvoker)delegate { startButton.Text = "Start"; }); };
			FormClosing += delegate { manager.stop(); };
		}

		private void add(Control control, int width)
		{
			control.Width = width;
			panel.Controls.Add(control);
		}

		private SensorParams readParams()
		{
			return new SensorParams
			{
				type = typeBox.SelectedIndex,
				xScale = scaleBars[0].Value,
				yScale = scaleBars[1].Value,
				zScale = scaleBars[2].Value,
				xInvert = invertBoxes[0].Checked,
				yInvert = invertBoxes[1].Checked,
				zInvert = invertBoxes[2].Checked,
				trackIRFix = trackIRFixBox.Checked
			};
		}

		private void paramsChanged(object sender, EventArgs e)
		{
			// Without a session there is no output, and paramsChange does nothing.
			manager.inputClient.paramsChange(readParams());
		}

		private void startStop(object sender, EventArgs e)
		{
			if (manager.isRunning())
			{
				manager.stop();
			}
			else
			{
				manager.start(readParams());
				// The label goes back to Start only through the stopped event, whoever ends the
				// session.
				startButton.Text = "Stop";
			}
		}

		private void log(string text)
		{
			// BeginInvoke, so that a thread stopping the session never waits for the window.
			if (InvokeRequired) { BeginInvoke((MethodInvoker)delegate { log(text); }); }
			else { logBox.AppendText(text + Environment.NewLine); }
		}
	}
}
