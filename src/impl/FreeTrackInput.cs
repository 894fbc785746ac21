/*
 * Publishes head angles through a named shared-memory block that holds one FreeTrackData record.
 * init opens the mapping and a view and sets the factors. When asked, it also writes the program's
 * folder to the registry. processInput then rewrites the whole record on each packet. dispose
 * releases the view before the mapping and can remove the registry value. Subclasses change only
 * the registry key and the angle unit.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VideoCapture.impl
{
	/// <summary>
	/// Writes the angles to FreeTrack's shared memory, in radians times the factors.
	/// </summary>
	public class FreeTrackInput : EmulatedInput
	{
		/// <summary>
		/// The record is written as raw bytes, so the field order is the shared layout: 3 ints and
		/// 20 floats, 92 bytes.
		/// </summary>
		public struct FreeTrackData
		{
			public int DataID;
			public int CamWidth;
			public int CamHeight;
			public float Yaw;
			public float Pitch;
			public float Roll;
			public float X;
			public float Y;
			public float Z;
			public float RawYaw;
			public float RawPitch;
			public float RawRoll;
			public float RawX;
			public float RawY;
			public float RawZ;
			public float X1;
			public float Y1;
			public float X2;
			public float Y2;
			public float X3;
			public float Y3;
			public float X4;
			public float Y4;
		}

		private float xScale = 1;
		private float yScale = 1;
		private float zScale = 1;
		private MemoryMappedFile memoryMappedFile;
		private MemoryMappedViewAccessor accessor;
		private FreeTrackData[] data;

		/// <summary>
		/// The registry key whose value Path tells the game where the program is.
		/// </summary>
		protected virtual string registryKey
		{
			get { return @"Software\Freetrack\FreeTrackClient"; }
		}

		/// <summary>
		/// Degrees to radians; 90 becomes about 1.5708.
		/// </summary>
		protected virtual float angle(float degrees)
		{
			return degrees * (float)Math.PI / 180;
		}

		public void init(int[] scales, bool[] inverts, bool register = true)
		{
			// CreateOrOpen joins the block if a reader has already made it.
			memoryMappedFile = MemoryMappedFile.CreateOrOpen("FT_SharedMem", Marshal.SizeOf(typeof(FreeTrackData)));
			accessor = memoryMappedFile.CreateViewAccessor();
			data = new FreeTrackData[1];
			setScale(scales, inverts);
			if (register)
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryKey))
				{
					key.SetValue("Path", AppDomain.CurrentDomain.BaseDirectory);
				}
			}
		}

		public void dispose(bool unregister = true)
		{
			accessor.Dispose();
			memoryMappedFile.Dispose();
			if (unregister)
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryKey))
				{
					// With false, a missing value is not an error.
					key.DeleteValue("Path", false);
				}
			}
		}

		public void setScale(int[] scales, bool[] inverts)
		{
			xScale = MouseInput.factor(scales[0], inverts[0]);
			yScale = MouseInput.factor(scales[1], inverts[1]);
			zScale = MouseInput.factor(scales[2], inverts[2]);
		}

		public void processInput(float yaw, float pitch, float roll, int yawOffset = 0, bool ignore = false)
		{
			data[0].DataID++;
			data[0].RawYaw = angle(yaw);
			data[0].RawPitch = angle(pitch);
			data[0].RawRoll = angle(roll);
			// For yaw 10 at scale 25, not inverted: the raw value is about 0.1745 and the factor
			// is 2, so Yaw is about 0.349.
			data[0].Yaw = data[0].RawYaw * xScale;
			data[0].Pitch = data[0].RawPitch * yScale;
			data[0].Roll = data[0].RawRoll * zScale;
			accessor.WriteArray(0, data, 0, 1);
		}
	}
}
