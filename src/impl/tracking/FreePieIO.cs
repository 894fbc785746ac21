/*
 * Publishes orientation samples to other processes through a shared memory block named
 * "FPGeneric", sized for one six-axis record. init opens the block and sets axis factors,
 * processInput writes each sample into it, and dispose releases it; processInput fails unless init
 * ran first.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace VideoCapture.impl.tracking
{
    class FreePieIO : EmulatedInput
    {
        private float xScale = 1;
        private float yScale = 1;
        private float zScale = 1;
        private MemoryMappedFile memoryMappedFile;
        private MemoryMappedViewAccessor accessor;
        /// <summary>
        /// A one-element buffer, so WriteArray can copy the record into shared memory at offset 0.
        /// </summary>
        private FreePieIO6Dof[] data;
        public struct FreePieIO6Dof
        {
            public int DataId;
            public float Yaw;
            public float Pitch;
            public float Roll;
            public float X;
            public float Y;
            public float Z;
        }

        public void init(int[] scales, bool[] inverts, bool register = true)
        {
            memoryMappedFile = MemoryMappedFile.CreateOrOpen("FPGeneric", Marshal.SizeOf(typeof(FreePieIO6Dof)));
            accessor = memoryMappedFile.CreateViewAccessor();
            data = new FreePieIO6Dof[1];
            setScale(scales, inverts);
        }

        public void dispose(bool unregister = true)
        {
            accessor.Dispose();
            memoryMappedFile.Dispose();
        }

        /// <summary>
        /// Each array needs at least three entries: index 0 feeds yaw, 1 pitch and 2 roll.
        /// </summary>
        public void setScale(int[] scales, bool[] inverts)
        {
            xScale = MouseInput.factor(scales[0], inverts[0]);
            yScale = MouseInput.factor(scales[1], inverts[1]);
            zScale = MouseInput.factor(scales[2], inverts[2]);
        }

        public void processInput(float yaw, float pitch, float roll, int yawOffset = 0, bool ignore = false)
        {
            // DataId changes on every write, which marks each sample as new.
            data[0].DataId++;
            data[0].Yaw = yaw * xScale;
            data[0].Pitch = -pitch * yScale;
            data[0].Roll = -roll * zScale;
            accessor.WriteArray<FreePieIO6Dof>(0, data, 0, 1);
        }

    }
}
