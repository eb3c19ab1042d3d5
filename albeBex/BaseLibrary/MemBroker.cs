using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using static albeBex.ClientDataTypes;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace albeBex.BaseLibrary
{
    /// <summary>
    /// Pool of equally sized byte buffers, reused by identity. No locking is done here, so Acquire
    /// and Release must not run concurrently on one instance.
    /// </summary>
    public class MemBroker
    {
        private const string LOGTAG = "MemBroker";

        private readonly uint memoryBufferSize;
        private readonly List<MemAllocation> memList;
        private readonly string logName;

        /// <summary>
        /// One pooled buffer plus its in-use flag. Entries are never removed, so the pool only
        /// grows to the peak number of buffers held at once.
        /// </summary>
        private class MemAllocation
        {
            public byte[] memoryBuffer;
            public Boolean fAvailable;

            public MemAllocation() { /* null constructor */ }
        }

        // Constructor
        //
        public MemBroker(string logName_, uint memoryBufferSize_)
        {
            VsLogger.LogDebug(LOGTAG, $"MemBroker(logName: {logName_}, memoryBufferSize: {memoryBufferSize_})");
            logName = logName_;
            memList = new List<MemAllocation>();
            memoryBufferSize = memoryBufferSize_;
        }

        // Acquire - Acquire ownership of an unused memory buffer.
        //
        // Returns the memory broker's memory buffer, or NULL if an error occurred.
        //
        public byte[] Acquire()
        {
            VsLogger.LogDebug(LOGTAG, $"MemBroker.Acquire(logName: {logName}, memoryBufferSize: {memoryBufferSize})");
            // Try to find an Available block of memory and just return that, if found.
            //
            for (var i = 0; i < memList.Count; i++)
            {
                // Reuses the first free buffer found. Its contents are left from the previous
                // holder and are not cleared.
                if (memList[i].fAvailable)
                {
                    memList[i].fAvailable = false;
                    return memList[i].memoryBuffer;
                }
            }
            // An Available memory buffer was not found, so create a new one
            //
            try // We don't assume that this will succeeed ('new' can throw).
            {
                var newMem = new MemAllocation();
                newMem.fAvailable = false;
                // A size of zero still yields a valid empty array. An allocation failure is caught
                // below and reported as null.
                newMem.memoryBuffer = new byte[memoryBufferSize];

                // Add the new memory buffer to our memory list.
                //
                memList.Add(newMem);

                // Return the new memory buffer.
                //
                return newMem.memoryBuffer;

            }
            catch (Exception)
            {
                // Callers must check for null. On failure nothing has been added to the pool.
                return null;
            }
        }

        // Release - Give up use of a memory buffer that was previously obtained from Acquire().
        //
        // This allows the memory broker to re-use the buffer when Acquire() is next called.
        //
        public void Release(byte[] memoryBuffer)
        {
            if (memoryBuffer == null)
                return;

            VsLogger.LogDebug(LOGTAG, $"MemBroker.Release(logName: {logName}, memoryBufferSize: {memoryBufferSize})");
            // Find that memory buffer.
            //
            for (var i = 0; i < memList.Count; i++)
            {
                // Compares references, not contents. A buffer that did not come from this broker
                // is ignored, and releasing twice just leaves it free.
                if (memList[i].memoryBuffer == memoryBuffer)
                {
                    memList[i].fAvailable = true;
                    return;
                }
            }

            // If our memory buffer was not found, just do nothing.
            // 
        } // end Release()
    } // end class MemBroker
}
