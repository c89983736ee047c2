// Stand-in for the Windows running object table that ole32 keeps: a managed
// IRunningObjectTable with its moniker enumerator and an item moniker. libole32.so (ole32.c)
// hands this table to the project, and Mono gives the project this managed object back, so
// every ROT call after GetRunningObjectTable is a managed call. Members the project never
// reaches throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace CadStub
{
    public class RunningObjectTable : IRunningObjectTable
    {
        [DllImport("ole32.dll")]
        private static extern void SetRunningObjectTable(IRunningObjectTable rot);

        private static RunningObjectTable instance;
        private readonly Dictionary<int, KeyValuePair<IMoniker, object>> entries = new Dictionary<int, KeyValuePair<IMoniker, object>>();
        private int lastCookie;

        // The one table of this process, handed to libole32.so when first asked for.
        public static RunningObjectTable Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RunningObjectTable();
                    SetRunningObjectTable(instance);
                }
                return instance;
            }
        }

        public int Register(int grfFlags, object punkObject, IMoniker pmkObjectName)
        {
            // grfFlags is ignored, and a moniker that is already registered gets a further entry
            // and cookie, where Windows reports it as already registered.
            entries[++lastCookie] = new KeyValuePair<IMoniker, object>(pmkObjectName, punkObject);
            return lastCookie;
        }

        public void Revoke(int dwRegister)
        {
            // An unknown cookie is ignored here; the Windows table fails that call.
            entries.Remove(dwRegister);
        }

        public int GetObject(IMoniker pmkObjectName, out object ppunkObject)
        {
            // Monikers match only when they are the same object, not by IsEqual or display name as
            // in Windows, so an equal moniker built anew gives MK_E_UNAVAILABLE.
            ppunkObject = entries.Values.Where(e => e.Key == pmkObjectName).Select(e => e.Value).FirstOrDefault();
            return ppunkObject == null ? unchecked((int)0x800401E3) : 0; // MK_E_UNAVAILABLE
        }

        public void EnumRunning(out IEnumMoniker ppenumMoniker)
        {
            ppenumMoniker = new MonikerEnumerator(entries.Values.Select(e => e.Key).ToList());
        }

        public int IsRunning(IMoniker pmkObjectName) { throw new NotImplementedException(); }
        public void NoteChangeTime(int dwRegister, ref FILETIME pfiletime) { throw new NotImplementedException(); }
        public int GetTimeOfLastChange(IMoniker pmkObjectName, out FILETIME pfiletime) { throw new NotImplementedException(); }
    }

    public class MonikerEnumerator : IEnumMoniker
    {
        private readonly List<IMoniker> monikers;
        private int next;

        public MonikerEnumerator(List<IMoniker> monikers)
        {
            this.monikers = monikers;
        }

        public int Next(int celt, IMoniker[] rgelt, IntPtr pceltFetched)
        {
            int fetched = 0;
            while (fetched < celt && next < monikers.Count)
                rgelt[fetched++] = monikers[next++];
            if (pceltFetched != IntPtr.Zero) Marshal.WriteInt32(pceltFetched, fetched);
            return fetched == celt ? 0 : 1; // S_OK, S_FALSE
        }

        public int Skip(int celt) { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public void Clone(out IEnumMoniker ppenum) { throw new NotImplementedException(); }
    }

    public class ItemMoniker : IMoniker
    {
        private readonly string displayName;

        public ItemMoniker(string displayName)
        {
            this.displayName = displayName;
        }

        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName)
        {
            ppszDisplayName = displayName;
        }

        public void GetClassID(out Guid pClassID) { throw new NotImplementedException(); }
        public int IsDirty() { throw new NotImplementedException(); }
        public void Load(IStream pStm) { throw new NotImplementedException(); }
        public void Save(IStream pStm, bool fClearDirty) { throw new NotImplementedException(); }
        public void GetSizeMax(out long pcbSize) { throw new NotImplementedException(); }
        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult) { throw new NotImplementedException(); }
        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj) { throw new NotImplementedException(); }
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) { throw new NotImplementedException(); }
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) { throw new NotImplementedException(); }
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) { throw new NotImplementedException(); }
        public int IsEqual(IMoniker pmkOtherMoniker) { throw new NotImplementedException(); }
        public void Hash(out int pdwHash) { throw new NotImplementedException(); }
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) { throw new NotImplementedException(); }
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out FILETIME pFileTime) { throw new NotImplementedException(); }
        public void Inverse(out IMoniker ppmk) { throw new NotImplementedException(); }
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) { throw new NotImplementedException(); }
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) { throw new NotImplementedException(); }
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) { throw new NotImplementedException(); }
        public int IsSystemMoniker(out int pdwMksys) { throw new NotImplementedException(); }
    }
}
