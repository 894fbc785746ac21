/*
 * Puts orientation angles into a named shared-memory block sized for two controller records, where
 * another process can open and read them. The nested Sixense class declares the native sixense.dll
 * entry points, button masks and data layout, but none of the methods here call them. init creates
 * a HydraSpoof with two slots and a two-element zeroed EmulatedData array. processInput fills slot
 * 0 and writes both records on each call, and dispose releases the mapping, so init must run
 * before either.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.MemoryMappedFiles;


namespace VideoCapture.impl
{
    class HydraInput : EmulatedInput
    {
        public static class Sixense
        {
            public const int SUCCESS = 0;
            public const int FAILURE = 1;

            /// <summary>
            /// Bit masks for ControllerData.buttons; a button is down when (buttons &amp; mask) is
            /// nonzero.
            /// </summary>
            public const int BUTTON_BUMPER = (1 << 7);
            public const int BUTTON_JOYSTICK = (1 << 8);
            public const int BUTTON_1 = (1 << 5);
            public const int BUTTON_2 = (1 << 6);
            public const int BUTTON_3 = (1 << 3);
            public const int BUTTON_4 = (1 << 4);
            public const int BUTTON_START = (1 << 0);

            [DllImport("sixense.dll", EntryPoint = "sixenseInit", CallingConvention = CallingConvention.Cdecl)]
            public static extern int Init();

            [DllImport("sixense.dll", EntryPoint = "sixenseExit", CallingConvention = CallingConvention.Cdecl)]
            public static extern int Exit();

            [DllImport("sixense.dll", EntryPoint = "sixenseIsBaseConnected", CallingConvention = CallingConvention.Cdecl)]
            public static extern int IsBaseConnected(int base_num);

            [DllImport("sixense.dll", EntryPoint = "sixenseSetActiveBase", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SetActiveBase(int base_num);

            /// <summary>
            /// The out struct is filled by native code, so ControllerData's field order and types
            /// must match the native struct exactly; structs marshal in declaration order by
            /// default.
            /// </summary>
            [DllImport("sixense.dll", EntryPoint = "sixenseGetNewestData", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetNewestData(int which, out ControllerData data);


            public struct ControllerAngles
            {
                public float yaw;
                public float pitch;
                public float roll;
            }

            public struct ControllerData
            {
                public float pos_x;
                public float pos_y;
                public float pos_z;

                /// <summary>
                /// The nine rot_mat fields are a 3x3 matrix named by row then column.
                /// </summary>
                public float rot_mat_00;
                public float rot_mat_01;
                public float rot_mat_02;
                public float rot_mat_10;
                public float rot_mat_11;
                public float rot_mat_12;
                public float rot_mat_20;
                public float rot_mat_21;
                public float rot_mat_22;

                public float joystick_x;
                public float joystick_y;

                public float trigger;

                public UInt32 buttons;
                public byte sequence_number;
                public float rot_quat0;
                public float rot_quat1;
                public float rot_quat2;
                public float rot_quat3;

                public UInt16 firmware_revision;
                public UInt16 hardware_revision;
                public UInt16 packet_type;
                public UInt16 magnetic_frequency;
                public int enabled;

                public int controller_index;
                public byte is_docked;
                public byte which_hand;
                public byte hemi_tracking_enabled;

            }
        }

        HydraSpoof hydraSpoof;
        EmulatedData[] emulatedData;

        /// <summary>
        /// The scales, inverts and register arguments are not read here; the array elements start
        /// at all-zero values, including Enabled and the Buttons bits.
        /// </summary>
        public void init(int[] scales, bool[] inverts, bool register = true)
        {
            hydraSpoof = new HydraSpoof(2);
            emulatedData = new EmulatedData[2];
        }

        public void dispose(bool unregister = true)
        {
            // Throws if init has not run first, since hydraSpoof is only created there.
            hydraSpoof.Dispose();
        }

        public void setScale(int[] scales, bool[] inverts)
        {

        }

        /// <summary>
        /// Only slot 0 receives data, so slot 1 keeps its zeroed values apart from the
        /// ControllerIndex that Write stamps into it.
        /// </summary>
        public void processInput(float yaw, float pitch, float roll, int yawOffset, bool ignore = false)
        {
            emulatedData[0].Yaw = yaw;
            emulatedData[0].Pitch = pitch;
            emulatedData[0].Roll = roll;
            hydraSpoof.Write(emulatedData);
        }




        /// <summary>
        /// The field order here is the byte layout readers of the mapping see: nine floats and
        /// three ints take 48 bytes, two bytes make 50, and padding to 4-byte alignment gives a
        /// Marshal.SizeOf of 52.
        /// </summary>
        internal struct EmulatedData
        {
            public float Yaw;
            public float Pitch;
            public float Roll;
            public float X;
            public float Y;
            public float Z;
            public float JoystickX;
            public float JoystickY;
            public float Trigger;
            public int Buttons;
            public int Enabled;
            public int ControllerIndex;
            public byte IsDocked;
            public byte WhichHand;
        }

        /// <summary>
        /// Owns the mapping and its view; both live until Dispose.
        /// </summary>
        internal class HydraSpoof
        {
            private readonly int controllerCount;
            private readonly MemoryMappedFile memoryMappedFile;
            private readonly MemoryMappedViewAccessor accessor;

            public HydraSpoof(int controllerCount)
            {
                this.controllerCount = controllerCount;
                // Opens the named mapping if it already exists, otherwise creates it; for two
                // controllers the size is 52 * 2 = 104 bytes.
                memoryMappedFile = MemoryMappedFile.CreateOrOpen("SixenseEmulatedData", Marshal.SizeOf(typeof(EmulatedData)) * controllerCount);
                // With no offset or size given, the view spans the whole mapping.
                accessor = memoryMappedFile.CreateViewAccessor();
            }

            public void Write(EmulatedData[] data)
            {
                // Stamps indexes 0 to controllerCount-1 into the caller's own array, which must
                // hold at least controllerCount elements.
                for (int i = 0; i < controllerCount; i++) data[i].ControllerIndex = i;
                // Records are written back to back from offset 0, record i at i * 52.
                accessor.WriteArray(0, data, 0, controllerCount);
            }

            public void Dispose()
            {
                // The view is released before the mapping it was created from.
                accessor.Dispose();
                memoryMappedFile.Dispose();
            }
        }

    }
}
