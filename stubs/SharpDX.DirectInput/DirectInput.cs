// Stand-in for the SharpDX.DirectInput library, which the package registry here does not serve:
// only the types and members that InputClient calls. The keyboard is the real X11 keyboard
// (XQueryKeymap); these machines have no game controllers, so GetDevices lists none.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharpDX.DirectInput
{
	public enum DeviceType { Joystick, Gamepad }

	public enum DeviceEnumerationFlags { AllDevices }

	/// <summary>
	/// DirectInput scan codes of the main key block. An X keycode minus 8 is the scan code.
	/// </summary>
	public enum Key
	{
		Escape = 1, D1, D2, D3, D4, D5, D6, D7, D8, D9, D0, Minus, Equals, Back, Tab,
		Q, W, E, R, T, Y, U, I, O, P, LeftBracket, RightBracket, Return, LeftControl,
		A, S, D, F, G, H, J, K, L, Semicolon, Apostrophe, Grave, LeftShift, Backslash,
		Z, X, C, V, B, N, M, Comma, Period, Slash, RightShift, Multiply, LeftAlt, Space, Capital,
		F1, F2, F3, F4, F5, F6, F7, F8, F9, F10
	}

	public enum JoystickOffset { }

	public struct JoystickUpdate
	{
		public JoystickOffset Offset;
		public int Value;
	}

	public class DeviceInstance
	{
		public Guid InstanceGuid;
	}

	public class DirectInput
	{
		public IList<DeviceInstance> GetDevices(DeviceType type, DeviceEnumerationFlags flags)
		{
			return new List<DeviceInstance>();
		}
	}

	public class DeviceProperties
	{
		public int BufferSize;
	}

	public class Device
	{
		public DeviceProperties Properties = new DeviceProperties();
		protected bool acquired;

		public void Acquire()
		{
			acquired = true;
		}

		public void Unacquire()
		{
			acquired = false;
		}
	}

	public class KeyboardState
	{
		public List<Key> PressedKeys = new List<Key>();
	}

	public class Keyboard : Device
	{
		[DllImport("libX11.so.6")]
		private static extern IntPtr XOpenDisplay(IntPtr name);

		[DllImport("libX11.so.6")]
		private static extern int XQueryKeymap(IntPtr display, byte[] keys);

		private static IntPtr display;

		public Keyboard(DirectInput directInput)
		{
		}

		/// <summary>
		/// The keys held now; none while the keyboard is not acquired.
		/// </summary>
		public void GetCurrentState(ref KeyboardState state)
		{
			state.PressedKeys.Clear();
			if (!acquired)
			{
				return;
			}
			byte[] keys = new byte[32];
			lock (typeof(Keyboard))
			{
				if (display == IntPtr.Zero)
				{
					display = XOpenDisplay(IntPtr.Zero);
				}
				XQueryKeymap(display, keys);
			}
			for (int keycode = 9; keycode < 256; keycode++)
			{
				if ((keys[keycode / 8] & (1 << (keycode % 8))) != 0)
				{
					state.PressedKeys.Add((Key)(keycode - 8));
				}
			}
		}
	}

	/// <summary>
	/// No game controller exists on these machines, so none can be opened.
	/// </summary>
	public class Joystick : Device
	{
		public Joystick(DirectInput directInput, Guid instanceGuid)
		{
			throw new NotSupportedException("No game controller " + instanceGuid);
		}

		public void Poll()
		{
			throw new NotSupportedException("No game controller");
		}

		public JoystickUpdate[] GetBufferedData()
		{
			throw new NotSupportedException("No game controller");
		}
	}
}
