/*
 * Receives head-orientation packets from a connection on a background thread and passes yaw, pitch
 * and roll to an emulated input backend that init picks from the sensor type. init sets the active
 * flag that the listener loop depends on, so it has to run before connected starts that thread;
 * otherwise the loop exits at once. Keys or controller inputs bound through grabAction, which runs
 * on its own thread, are polled on every packet to trigger turns, sensor resets, calibration steps
 * and adjustments sent through the manager. end closes the connection, stops the helper process,
 * releases the bound devices and disposes the backend.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using SharpDX.DirectInput;
using VideoCapture.impl;
using VideoCapture.impl.network;
using System.Diagnostics;

namespace VideoCapture
{
	public class InputClient : ConnectionConsumer
	{
		public enum ACTION { LEFT, RIGHT, IGNORE, CALIBRATE, MORE, LESS, LENS_RESET, SENSOR_RESET }

		/// <summary>
		/// Binds one ACTION to the device that reported it and to the name string that device
		/// produced while grabbing; checkAction later compares fresh reports against actionName.
		/// </summary>
		private class ActionData
		{
			public Button uiButton;
			public ACTION action;
			public string actionName;
			public Device device = null;
			public bool isKeyboard;

			public ActionData(Button uiButton, ACTION action)
			{
				this.uiButton = uiButton;
				this.action = action;
			}
		}

		/// <summary>
		/// Twelve labels, indexed by calibrateCycle - 1 while calibrateCycle runs from 1 to 12; the
		/// same calibrateCycle value is sent as the command id for the more and less adjustments.
		/// </summary>
		private readonly string[] CALIBRATION_STEPS = new string[] { "Screen center X", "Screen Center Y",
			"Lens Center X", "Lens Center Y", "Scale X", "Scale Y", "Scale In X", "Scale In Y",
			"Warp X", "Warp Y", "Warp Z", "Warp W" };

		private bool active = false;
		private Thread worker;
		/// <summary>
		/// One-shot turn: set to -45 or 45 for a single packet, then reset to 0 right after
		/// processInput.
		/// </summary>
		private int yawOffset = 0;

		private Manager mng;
		private EmulatedInput input;
		private SensorParams sensorParams;

		private ActionData turnLeftAction = null;
		private ActionData turnRightAction = null;
		private ActionData ignoreAction = null;
		private ActionData calibrateAction = null;
		private ActionData moreAction = null;
		private ActionData lessAction = null;
		private ActionData lensResetAction = null;
		private ActionData sensorResetAction = null;

		/// <summary>
		/// Debounce timer restarted whenever any action fires; turn, reset and calibrate actions
		/// need more than 500 ms since then, while more and less need more than 100 ms.
		/// </summary>
		private Stopwatch actionWatch = new Stopwatch();
		private int calibrateCycle = 0;

		private Process trackIRFixer = null;
		private bool actionTaken = false;

		private ConnectionManager connection;

		public InputClient(Manager mng)
		{
			this.mng = mng;
		}

		//MAIN FUNCTIONS

		public void connected(ConnectionManager connection)
		{
			mng.message("Connection established (" + connection.name + ")", MsgLevel.DEBUG);
			this.connection = connection;
			// The listener reads packets only while active is true, and only init sets it to true.
			worker = new Thread(listener);
			worker.Start();
		}

		public void notConnected(string reason)
		{
			mng.forcedStop(reason, false);
		}

		public void init(SensorParams sensorParams, int externalPort)
		{
			active = true;
			this.sensorParams = sensorParams;

			// The mouse, FreeTrack, FreeTrack alt and TrackIR backends each get the three per-axis
			// scales and invert flags. The external sensor types get the external port, the type
			// id and -1 instead, with no invert flags.
			switch (sensorParams.type)
			{
				case (int)SensorParams.SensorParamsType.MOUSE:
					input = new MouseInput();
					input.init(new int[] { sensorParams.xScale, sensorParams.yScale, sensorParams.zScale },
						new bool[] { sensorParams.xInvert, sensorParams.yInvert, sensorParams.zInvert }, true);
					break;
				case (int)SensorParams.SensorParamsType.FREETRACK:
					input = new FreeTrackInput();
					input.init(new int[] { sensorParams.xScale, sensorParams.yScale, sensorParams.zScale },
						new bool[] { sensorParams.xInvert, sensorParams.yInvert, sensorParams.zInvert }, true);
					break;
				case (int)SensorParams.SensorParamsType.FREETRACK_ALT:
					input = new FreeTrackInputAlt();
					input.init(new int[] { sensorParams.xScale, sensorParams.yScale, sensorParams.zScale },
						new bool[] { sensorParams.xInvert, sensorParams.yInvert, sensorParams.zInvert }, true);
					break;
				case (int)SensorParams.SensorParamsType.TRACKIR:
					if (sensorParams.trackIRFix)
					{
						trackIRFixer = runTrackIRFixer();
					}
					input = new TrackIRInput();
					input.init(new int[] { sensorParams.xScale, sensorParams.yScale, sensorParams.zScale },
						new bool[] { sensorParams.xInvert, sensorParams.yInvert, sensorParams.zInvert }, true);
					break;
				case (int)SensorParams.SensorParamsType.DIYMT:
				case (int)SensorParams.SensorParamsType.SCP:
					input = new ExternalSensorInput();
					input.init(new int[] { externalPort, sensorParams.type, -1 }, null, true);
					break;
			}

			// Bound devices are acquired only for non-external sensors, but end unacquires every
			// bound device whatever the sensor type.
			if (sensorParams.type != (int)SensorParams.SensorParamsType.DIYMT &&
				sensorParams.type != (int)SensorParams.SensorParamsType.SCP)
			{
				if (turnLeftAction != null) { turnLeftAction.device.Acquire(); }
				if (turnRightAction != null) { turnRightAction.device.Acquire(); }
				if (ignoreAction != null) { ignoreAction.device.Acquire(); }
				if (calibrateAction != null) { calibrateAction.device.Acquire(); }
				if (moreAction != null) { moreAction.device.Acquire(); }
				if (lessAction != null) { lessAction.device.Acquire(); }
				if (lensResetAction != null) { lensResetAction.device.Acquire(); }
				if (sensorResetAction != null) { sensorResetAction.device.Acquire(); }
			}
		}

		public void paramsChange(SensorParams sensorParams)
		{
			// Before init, and after end clears input, this does nothing.
			if (input != null)
			{
				input.setScale(new int[] { sensorParams.xScale, sensorParams.yScale, sensorParams.zScale },
					new bool[] { sensorParams.xInvert, sensorParams.yInvert, sensorParams.zInvert });
			}
		}

		public void end()
		{
			if (active)
			{
				// Cleared before the connection is closed so that the listener, when its pending
				// read fails, sees active as false and does not call forcedStop.
				active = false;
				mng.message("Stopping headtracking", MsgLevel.DEBUG);
				if (connection != null) { connection.end(); }

				if (trackIRFixer != null)
				{
					try
					{
						// Kill can throw, for example if the helper has already exited; the
						// exception is only logged.
						trackIRFixer.Kill();
					}
					catch (Exception e)
					{
						Console.WriteLine(e);
					}

					trackIRFixer = null;
				}

				if (turnLeftAction != null) { turnLeftAction.device.Unacquire(); }
				if (turnRightAction != null) { turnRightAction.device.Unacquire(); }
				if (ignoreAction != null) { ignoreAction.device.Unacquire(); }
				if (calibrateAction != null) { calibrateAction.device.Unacquire(); }
				if (moreAction != null) { moreAction.device.Unacquire(); }
				if (lessAction != null) { lessAction.device.Unacquire(); }
				if (lensResetAction != null) { lensResetAction.device.Unacquire(); }
				if (sensorResetAction != null) { sensorResetAction.device.Unacquire(); }

				if (input != null)
				{
					input.dispose(true);
					input = null;
				}

				if (worker != null && worker.IsAlive)
				{
					// Waits a fixed 500 ms for the listener to notice that active is false instead
					// of joining the thread.
					Thread.Sleep(500);
					worker = null;
				}
				mng.message("Headtracking stopped", MsgLevel.DEBUG);
			}
		}

		//IO FUNCTIONS

		private bool IsProcessOpen(string name)
		{
			foreach (Process process in Process.GetProcesses())
			{
				// Substring match, so any process whose name contains the given text counts as
				// running.
				if (process.ProcessName.Contains(name))
				{
					return true;
				}
			}
			return false;
		}

		private Process runTrackIRFixer()
		{
			// Returns null when a matching process is already running, so end only kills a helper
			// that this instance started itself.
			if (!IsProcessOpen("TrackIRFixer"))
			{
				mng.message("TrackIR Fixer start", MsgLevel.DEBUG);
				return Process.Start(new ProcessStartInfo
				{
					FileName = Environment.CurrentDirectory + "\\TrackIRFixer.exe",
					WindowStyle = ProcessWindowStyle.Hidden,
					CreateNoWindow = true
				});
			}
			mng.message("TrackIR Fixer already started", MsgLevel.DEBUG);
			return null;
		}

		private void listener()
		{
			// Each 25-byte packet holds yaw, pitch and roll as 4-byte floats in the machine's byte
			// order at offsets 13, 17 and 21. Pitch is shifted by 90 before use, and bytes 0 to 12
			// are not read.
			byte[] receiveBuf = new byte[25];
			calibrateCycle = 0;
			actionWatch.Start();

			while (active)
			{
				try
				{
					connection.read(receiveBuf);
					float yaw = BitConverter.ToSingle(receiveBuf, 13);
					float pitch = BitConverter.ToSingle(receiveBuf, 17) + 90;
					float roll = BitConverter.ToSingle(receiveBuf, 21);

					if (actionWatch.ElapsedMilliseconds > 500)
					{
						if (checkAction(turnLeftAction))
						{
							yawOffset = -45;
							actionTaken = true;
						}
						// Checked after the left turn, so when both bindings fire in one packet
						// the right turn's +45 wins.
						if (checkAction(turnRightAction))
						{
							yawOffset = 45;
							actionTaken = true;
						}
						if (checkAction(sensorResetAction))
						{
							mng.sendCmd((int)Frame.ACTION.SENSOR_RESET, 0);
							actionTaken = true;
						}

						if (checkAction(calibrateAction))
						{
							// Example: starting from 0, the first press gives 1 and shows "Screen
							// center X", and the twelfth shows "Warp W". The thirteenth exceeds
							// 12, resets to 0 and reports that calibration is complete.
							calibrateCycle++;
							if (calibrateCycle > 12)
							{
								calibrateCycle = 0;
								mng.message(Localisation.getInstance().getMsg("msgCalibrationCompleted"),
									MsgLevel.HIGH);
							}
							else
							{
								mng.message(String.Format(Localisation.getInstance().getMsg("msgCalibrationStep"),
									CALIBRATION_STEPS[calibrateCycle - 1]), MsgLevel.HIGH);
							}
							actionTaken = true;
						}
						if (checkAction(lensResetAction))
						{
							calibrateCycle = 0;
							mng.message(Localisation.getInstance().getMsg("msgCalibrationReset"), MsgLevel.HIGH);
							mng.sendCmd((int)Frame.ACTION.REINIT, 0);
							actionTaken = true;
						}
					}
					if (actionWatch.ElapsedMilliseconds > 100)
					{
						// More and less only act while a calibration step is selected. They send
						// the current step number with 100 or 0 as the value.
						if (calibrateCycle > 0 && checkAction(moreAction))
						{
							mng.sendCmd(calibrateCycle, 100);
							actionTaken = true;
						}
						if (calibrateCycle > 0 && checkAction(lessAction))
						{
							mng.sendCmd(calibrateCycle, 0);
							actionTaken = true;
						}
					}

					// Ignore is read on every packet without the debounce gate and only passed on
					// to the backend; it never restarts the timer.
					bool ignore = checkAction(ignoreAction);
					if (actionTaken)
					{
						// A single restart after all checks, so one packet that fires several
						// actions resets the debounce only once.
						actionWatch.Restart();
						actionTaken = false;
					}

					input.processInput(yaw, pitch, roll, yawOffset, ignore);
					yawOffset = 0;
				}
				catch (Exception)
				{
					// Read or processing failures after end has cleared active are swallowed
					// silently.
					if (active)
					{
						mng.forcedStop(Localisation.getInstance().getMsg("errStoppedListeningSensor"), false);
					}
				}
			}
		}

		/// <summary>
		/// Polls the bound device and matches its first reported input name against the stored one;
		/// an unbound action (null) always gives false.
		/// </summary>
		private bool checkAction(ActionData actionData)
		{
			string actionName = null;
			if (actionData != null)
			{
				if (!actionData.isKeyboard)
				{
					actionName = getJoystickAction((Joystick)actionData.device);
				}
				else
				{
					actionName = getKeyboardAction((Keyboard)actionData.device);
				}
			}
			return actionName != null && actionName.Equals(actionData.actionName);
		}

		public void grabAction(Button button, ACTION action)
		{
			// Grabbing runs on its own thread so the UI is not blocked while waiting for input;
			// the result appears only when a binding field is assigned.
			Thread t = new Thread(grabActionThread);
			t.Start(new ActionData(button, action));
		}

		/// <summary>
		/// Creates a separate DirectInput, a keyboard and every joystick and gamepad device. Each
		/// device gets a 128-entry buffer, and all are polled every 10 ms until one reports an
		/// input. Joysticks are checked before the keyboard in each round.
		/// </summary>
		private void grabActionThread(Object obj)
		{
			ActionData conf = (ActionData)obj;
			Button button = conf.uiButton;
			String actionName = null;
			DirectInput directInput = new DirectInput();
			Keyboard keyboard = new Keyboard(directInput);
			keyboard.Acquire();
			List<Joystick> devices = new List<Joystick>();

			foreach (var deviceInstance in directInput.GetDevices(DeviceType.Joystick, DeviceEnumerationFlags.AllDevices))
			{
				devices.Add(new Joystick(directInput, deviceInstance.InstanceGuid));
			}
			foreach (var deviceInstance in directInput.GetDevices(DeviceType.Gamepad, DeviceEnumerationFlags.AllDevices))
			{
				devices.Add(new Joystick(directInput, deviceInstance.InstanceGuid));
			}

			mng.message(devices.Count + " devices found", MsgLevel.DEBUG);

			foreach (Device device in devices)
			{
				device.Properties.BufferSize = 128;
				device.Acquire();
			}

			mng.message(Localisation.getInstance().getMsg("msgPressSomething"), MsgLevel.LOW);
			bool ok = false;
			while (!ok)
			{
				foreach (Joystick joystick in devices)
				{
					actionName = getJoystickAction(joystick);
					if (actionName != null)
					{
						conf.device = joystick;
						conf.actionName = actionName;
						conf.isKeyboard = false;
						ok = true;
						break;
					}
				}
				if (actionName == null)
				{
					actionName = getKeyboardAction(keyboard);
					if (actionName != null)
					{
						conf.device = keyboard;
						conf.actionName = actionName;
						conf.isKeyboard = true;
						ok = true;
						// This break leaves the polling loop itself, not just an inner loop.
						break;
					}
				}
				Thread.Sleep(10);
			}
			// Devices are released after grabbing; the stored device is acquired again by init.
			foreach (Device device in devices)
			{
				device.Unacquire();
			}
			keyboard.Unacquire();

			mng.message(String.Format(Localisation.getInstance().getMsg("msgActionAssigned"), actionName), MsgLevel.LOW);

			// The label is updated through Invoke when this thread is not the button's UI thread.
			if (button.InvokeRequired) { button.Invoke((MethodInvoker)delegate { button.Text = actionName; }); }
			else { button.Text = actionName; }

			// Assigning replaces any earlier binding for the same action.
			switch (conf.action)
			{
				case ACTION.LEFT: turnLeftAction = conf; break;
				case ACTION.RIGHT: turnRightAction = conf; break;
				case ACTION.IGNORE: ignoreAction = conf; break;
				case ACTION.CALIBRATE: calibrateAction = conf; break;
				case ACTION.MORE: moreAction = conf; break;
				case ACTION.LESS: lessAction = conf; break;
				case ACTION.LENS_RESET: lensResetAction = conf; break;
				case ACTION.SENSOR_RESET: sensorResetAction = conf; break;
			}
		}

		/// <summary>
		/// Returns the first buffered update that qualifies and discards the rest of the buffer.
		/// Offsets above 47 are named as they are. Lower offsets count only at the extreme values 0
		/// or 65535, with "-" or "+" appended to the offset name; for example, an axis at 0 gives
		/// its name followed by "-".
		/// </summary>
		private string getJoystickAction(Joystick device)
		{
			string ret = null;
			device.Poll();
			JoystickUpdate[] updates = device.GetBufferedData();
			foreach (JoystickUpdate update in updates)
			{
				if ((int)update.Offset > 47)
				{
					ret = update.Offset.ToString();
					break;
				}
				else if (update.Value == 0 || update.Value == 65535)
				{
					if (update.Value == 0) { ret = update.Offset.ToString() + "-"; }
					else { ret = update.Offset + "+"; }
					break;
				}
			}
			return ret;
		}

		private string getKeyboardAction(Keyboard keyboard)
		{
			string ret = null;

			KeyboardState state = new KeyboardState();
			keyboard.GetCurrentState(ref state);

			List<Key> pressedList = state.PressedKeys;
			if (pressedList.Count > 0)
			{
				// Only the first pressed key is used; with no keys pressed the result is null.
				ret = pressedList[0].ToString();
			}

			return ret;
		}
	}
}
