/*
 * Wraps a native monitoring object for one device and publishes its readings as properties that
 * raise change notifications. The constructor allocates and opens the native object from a device
 * id, reads the analog-output value once, then starts a polling thread. Roughly every 100 ms that
 * thread refreshes the native data, copies peak levels and status values into fields and raises
 * PropertyChanged for each, on the polling thread itself. ThreadStop and ThreadStart pause and
 * resume polling through a shared event, and Dispose stops the thread before closing and freeing
 * the native object.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace MlMonIntfWrapper
{
    public class IntfWrapper : INotifyPropertyChanged, IDisposable
    {
        private PropertyChangedEventHandler propertyChanged;

        unsafe private CMlMonIntf* pMlMonIntf;

        private Thread thread;

        private bool threadRun;

        /// <summary>
        /// Created signalled, so the loop runs straight away until ThreadStop resets it.
        /// </summary>
        private ManualResetEvent threadResume = new ManualResetEvent(true);

        private bool uiUpdate;

        private double[] _Peakmeter;

        private byte _bWAVE;

        private byte _bASIO;

        private byte _bSPDIF;

        private uint _ulSampleRate;

        /// <summary>
        /// Read once in the constructor; the polling loop never refreshes it.
        /// </summary>
        private byte _bAnaOut;

        public unsafe IntfWrapper(string deviceId)
        {
            CMlMonIntf* ptr = (CMlMonIntf*)Module1.@new(sizeof(CMlMonIntf));
            // Pinning the string keeps its characters at a fixed address while Open uses the
            // pointer.
            fixed (char* id = deviceId)
            {
                // Every later call goes through the pointer Open returns, not through ptr.
                pMlMonIntf = Module1.Open(ptr, id);
            }
            _bAnaOut = pMlMonIntf->ucAnaOut;
            threadRun = true;
            // A background thread never keeps the process alive, whether running or paused.
            thread = new Thread(ThreadProc);
            thread.IsBackground = true;
            // The thread starts only after the pointer is set and threadRun is true, so its first
            // poll sees an opened object.
            thread.Start();
        }

        private unsafe void ThreadProc()
        {
            while (threadRun)
            {
                Module1.Poll(pMlMonIntf);
                // A new array each poll, so that a binding to Peakmeter sees the change.
                double[] peakmeter = new double[pMlMonIntf->nChannels];
                // With nChannels of 2, the array gets dPeak[0] and dPeak[1].
                for (int i = 0; i < peakmeter.Length; i++)
                {
                    peakmeter[i] = pMlMonIntf->dPeak[i];
                }
                _Peakmeter = peakmeter;
                _bWAVE = pMlMonIntf->ucWAVE;
                _bASIO = pMlMonIntf->ucASIO;
                _bSPDIF = pMlMonIntf->ucSPDIF;
                _ulSampleRate = pMlMonIntf->ulSampleRate;
                // Handlers run on the polling thread, so UI code must marshal to its own thread.
                OnPropertyChanged("Peakmeter");
                OnPropertyChanged("bWAVE");
                OnPropertyChanged("bASIO");
                OnPropertyChanged("bSPDIF");
                OnPropertyChanged("ulSampleRate");
                Thread.Sleep(100);
                // ThreadStop pauses the loop here, between polls, where it holds no lock.
                threadResume.WaitOne();
            }
        }

        private unsafe void ReleaseNative()
        {
            // The flag is cleared and a paused thread let go before Join, and Join returns before the
            // native object is freed, so the polling thread is finished before the pointer goes away.
            threadRun = false;
            threadResume.Set();
            thread.Join();
            if (pMlMonIntf != null)
            {
                // Close runs before delete, and nulling the pointer makes a second Dispose skip
                // both.
                Module1.Close(pMlMonIntf);
                Module1.delete(pMlMonIntf);
                pMlMonIntf = null;
            }
        }

        public unsafe string GetDeviceName()
        {
            // The characters up to the first null are copied into a managed string.
            return new string(Module1.GetDeviceName(pMlMonIntf));
        }

        public void ThreadStop()
        {
            // The loop finishes its current cycle, then blocks; the properties keep their last
            // values.
            threadResume.Reset();
        }

        public void ThreadStart()
        {
            threadResume.Set();
        }

        public unsafe void SetReset()
        {
            // Runs on the caller's thread, not on the polling thread.
            Module1.SetReset(pMlMonIntf);
        }

        public void OnPropertyChanged(string PropertyName)
        {
            // The name must match a property name for bindings to refresh it.
            raise_PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
        }

        public double[] Peakmeter
        {
            get
            {
                return _Peakmeter;
            }
        }

        public byte bWAVE
        {
            get
            {
                return _bWAVE;
            }
        }

        public byte bASIO
        {
            get
            {
                return _bASIO;
            }
        }

        public byte bSPDIF
        {
            get
            {
                return _bSPDIF;
            }
        }

        public uint ulSampleRate
        {
            get
            {
                return _ulSampleRate;
            }
        }

        public byte bAnaOut
        {
            get
            {
                return _bAnaOut;
            }
        }

        public virtual event PropertyChangedEventHandler PropertyChanged
        {
            // Synchronized locks on the instance, so concurrent add and remove calls cannot lose a
            // handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                propertyChanged = (PropertyChangedEventHandler)Delegate.Combine(propertyChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                propertyChanged = (PropertyChangedEventHandler)Delegate.Remove(propertyChanged, value);
            }
        }

        protected virtual void raise_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The local copy means a handler removed on another thread after the check cannot make
            // the call hit null.
            PropertyChangedEventHandler propertyChangedEventHandler = propertyChanged;
            if (propertyChangedEventHandler != null)
            {
                propertyChangedEventHandler(sender, e);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released.
            if (disposing)
            {
                ReleaseNative();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize stops the runtime from finalizing an object already disposed.
            GC.SuppressFinalize(this);
        }
    }
}
