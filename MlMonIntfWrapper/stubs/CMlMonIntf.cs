// Stand-in for the native half of this C++/CLI wrapper: the CMlMonIntf class, which talks to the
// USB audio device through its driver, and the Module1 functions through which IntfWrapper calls it.
// Neither the device nor that code can be had here. The device is a text file instead, named by the
// device identifier, one key=value a line: name, anaout, wave, asio, spdif (0/1 each), samplerate,
// and peak (one level a channel, separated by spaces). It is read at construction and at each poll.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace MlMonIntfWrapper
{
    internal unsafe struct CMlMonIntf
    {
        public const int MaxName = 64;

        public const int MaxChannels = 32;

        public char* szPath;

        public fixed char szName[MaxName];

        public byte ucAnaOut;

        public byte ucWAVE;

        public byte ucASIO;

        public byte ucSPDIF;

        public uint ulSampleRate;

        public int nChannels;

        public fixed double dPeak[MaxChannels];
    }

    internal static unsafe class Module1
    {
        // operator new
        public static void* @new(int size)
        {
            return (void*)Marshal.AllocHGlobal(size);
        }

        // operator delete
        public static void delete(void* ptr)
        {
            Marshal.FreeHGlobal((IntPtr)ptr);
        }

        // CMlMonIntf::CMlMonIntf(deviceId): opens the device and reads it once
        public static CMlMonIntf* Open(CMlMonIntf* pThis, char* deviceId)
        {
            *pThis = default(CMlMonIntf);
            pThis->szPath = (char*)Marshal.StringToHGlobalUni(new string(deviceId));
            Poll(pThis);
            return pThis;
        }

        // Reads the device again; a key that is missing keeps its last value
        public static void Poll(CMlMonIntf* pThis)
        {
            using (var reader = new StreamReader(new FileStream(new string(pThis->szPath), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] pair = line.Split(new[] { '=' }, 2);
                    string value = pair.Length == 2 ? pair[1].Trim() : "";
                    switch (pair[0].Trim())
                    {
                        case "name":
                            int length = Math.Min(value.Length, CMlMonIntf.MaxName - 1);
                            for (int i = 0; i < length; i++)
                            {
                                pThis->szName[i] = value[i];
                            }
                            pThis->szName[length] = '\0';
                            break;
                        case "anaout":
                            pThis->ucAnaOut = byte.Parse(value);
                            break;
                        case "wave":
                            pThis->ucWAVE = byte.Parse(value);
                            break;
                        case "asio":
                            pThis->ucASIO = byte.Parse(value);
                            break;
                        case "spdif":
                            pThis->ucSPDIF = byte.Parse(value);
                            break;
                        case "samplerate":
                            pThis->ulSampleRate = uint.Parse(value);
                            break;
                        case "peak":
                            string[] levels = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            pThis->nChannels = Math.Min(levels.Length, CMlMonIntf.MaxChannels);
                            for (int i = 0; i < pThis->nChannels; i++)
                            {
                                pThis->dPeak[i] = double.Parse(levels[i], CultureInfo.InvariantCulture);
                            }
                            break;
                    }
                }
            }
        }

        // Puts the device into firmware update mode
        public static void SetReset(CMlMonIntf* pThis)
        {
            File.AppendAllText(new string(pThis->szPath), Environment.NewLine + "reset=1");
        }

        public static char* GetDeviceName(CMlMonIntf* pThis)
        {
            return pThis->szName;
        }

        // CMlMonIntf::~CMlMonIntf(): closes the device
        public static void Close(CMlMonIntf* pThis)
        {
            Marshal.FreeHGlobal((IntPtr)pThis->szPath);
            pThis->szPath = null;
        }
    }
}
