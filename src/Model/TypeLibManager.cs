/*
 * TypeLibID identifies a type library by GUID string, major and minor version and LCID, and
 * converts to and from an underscore-joined key. TypeLibManager loads libraries through oleaut32
 * and caches them under that key. It tries the exact registered version first, then a file path
 * whose attributes must match, then a scan of nearby minor versions. GetTypeLib serves the cache
 * or falls back to loading from the key with an empty path, and Dispose releases every cached
 * library.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace VBARuntime.Model {
    public class TypeLibID {
        public String guid;

        public UInt16 major;
        public UInt16 minor;
        public int lcid;

        private const char KEY_SEPARATOR = '_';

        public TypeLibID(String guid, UInt16 major, UInt16 minor, int lcid) {
            this.guid = guid;
            this.major = major;
            this.minor = minor;
            this.lcid = lcid;
        }

        public String ToKey() {
            return TypeLibID.TypeAttrToKey(this.guid, this.major, this.minor, this.lcid);
        }

        /// <summary>
        /// TypeAttrToKey("g", 2, 5, 1033) gives "g_2_5_1033".
        /// </summary>
        public static String TypeAttrToKey(String guid, UInt16 major, UInt16 minor, int lcid) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(guid);
            sb.Append(KEY_SEPARATOR);
            sb.Append(major);
            sb.Append(KEY_SEPARATOR);
            sb.Append(minor);
            sb.Append(KEY_SEPARATOR);
            sb.Append(lcid);
            return sb.ToString();
        }

        /// <summary>
        /// Expects exactly the four underscore-separated parts that TypeAttrToKey writes. Only
        /// number-parsing failures are turned into null.
        /// </summary>
        public static TypeLibID KeyToTypeLibID(String key) {
            try {
                String[] chunks = key.Split(KEY_SEPARATOR);
                String gid = chunks[0];
                UInt16 maj = UInt16.Parse(chunks[1]);
                UInt16 min = UInt16.Parse(chunks[2]);
                int li = Int32.Parse(chunks[3]);
                return new TypeLibID(gid, maj, min, li);
            } catch (FormatException) {
                return null;
            } catch (OverflowException) {
                return null;
            }
        }
    }

    public class TypeLibManager : IDisposable {
        /// <summary>
        /// Both imports return an HRESULT, which the callers compare with VBAConstants.NOERROR.
        /// </summary>
        [DllImport("oleaut32.dll")]
        public static extern int LoadRegTypeLib(
            [In] ref System.Guid guid,
            UInt16 wVerMajor,
            UInt16 wVerMinor,
            int lcid,
            [Out] out System.Runtime.InteropServices.ComTypes.ITypeLib ppTypeLib);

        [DllImport("oleaut32.dll")]
        public static extern int LoadTypeLibEx(
            [MarshalAs(UnmanagedType.BStr)] String strFile,
            int regkind,
            [Out] out System.Runtime.InteropServices.ComTypes.ITypeLib ppTypeLib);

        /// <summary>
        /// Unlike RuntimeProject's tables, keys here use the default comparer, which is
        /// case-sensitive.
        /// </summary>
        private Dictionary<String, ITypeLib> typeLibCache = new Dictionary<String, ITypeLib>();

        /// <summary>
        /// A cached key returns immediately. Otherwise the exact registered version is tried first.
        /// Every success is cached under the requested key, even when a different minor version was
        /// loaded, so later lookups with that key hit the cache.
        /// </summary>
        public ITypeLib AddTypeLib(TypeLibID id, String path) {
            String key = id.ToKey();

            if (typeLibCache.ContainsKey(key)) {
                return typeLibCache[key];
            }

            Guid gid = new Guid(id.guid);
            ITypeLib typeLib = null;
            Int32 lret;

            lret = LoadRegTypeLib(ref gid, id.major, id.minor, id.lcid, out typeLib);
            if (lret == VBAConstants.NOERROR) {
                typeLibCache.Add(id.ToKey(), typeLib);
                return typeLib;
            }
            if (typeLib != null) {
                Marshal.ReleaseComObject(typeLib);
                typeLib = null;
            }

            // The file is loaded without registering it, and it is accepted only when its GUID,
            // LCID and major version match the request. The registered library for the file's
            // minor version is then returned instead. The file-loaded library itself is always
            // released in the finally block.
            if (path != null && 0 < path.Length) {
                IntPtr ptrLibAttr = IntPtr.Zero;
                try {
                    lret = LoadTypeLibEx(path, (int)REGKIND.REGKIND_NONE, out typeLib);
                    if (lret == VBAConstants.NOERROR && typeLib != null) {
                        typeLib.GetLibAttr(out ptrLibAttr);
                        if (ptrLibAttr != IntPtr.Zero) {
                            System.Runtime.InteropServices.ComTypes.TYPELIBATTR typeLibAttr = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)Marshal.PtrToStructure(ptrLibAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
                            // LoadTypeLibEx doesn't check lcid.
                            if ((typeLibAttr.guid.Equals(gid)) && (typeLibAttr.lcid == id.lcid) &&
                                (typeLibAttr.wMajorVerNum == id.major)) {
                                // figure out if we are using new minor version 
                                ITypeLib newTypeLib = null;
                                lret = LoadRegTypeLib(ref gid, id.major, (UInt16)typeLibAttr.wMinorVerNum, id.lcid, out newTypeLib);
                                if (lret == VBAConstants.NOERROR && newTypeLib != null) {
                                    typeLibCache.Add(id.ToKey(), newTypeLib);
                                    return newTypeLib;
                                }
                                if (newTypeLib != null) {
                                    Marshal.ReleaseComObject(newTypeLib);
                                    newTypeLib = null;
                                }
                            }
                        }
                    }
                } finally {
                    // The attribute block must be returned to the library before the library
                    // itself is released.
                    if (IntPtr.Zero != ptrLibAttr) {
                        typeLib.ReleaseTLibAttr(ptrLibAttr);
                    }
                    if (typeLib != null) {
                        Marshal.ReleaseComObject(typeLib);
                        typeLib = null;
                    }
                }
            }

            // Scans 50 minor versions from the requested one upward, for example 3 through 52. The
            // scan runs only when the minor version is below 1000.
            if (id.minor < 1000) {
                // Couldn't find registered minor version, so go looking for alternatives.
                for (UInt16 i = id.minor; i < id.minor + 50; i++) {
                    lret = LoadRegTypeLib(ref gid, id.major, i, id.lcid, out typeLib);
                    if (lret == VBAConstants.NOERROR && typeLib != null) {
                        typeLibCache.Add(id.ToKey(), typeLib);
                        return typeLib;
                    }
                }
            }

            if (typeLib != null) {
                Marshal.ReleaseComObject(typeLib);
                typeLib = null;
            }
            return null;
        }

        /// <summary>
        /// The empty path makes AddTypeLib skip the file step and go straight to registered
        /// lookups.
        /// </summary>
        public ITypeLib GetTypeLib(String key) {
            ITypeLib typeLib = null;
            if (typeLibCache.TryGetValue(key, out typeLib)) {
                return typeLib;
            }

            // try to add by default path just in case.
            return AddTypeLib(TypeLibID.KeyToTypeLibID(key), "");
        }

        /// <summary>
        /// Each cached library is released, but the cache itself is not cleared.
        /// </summary>
        public void Dispose() {
            foreach (ITypeLib typeLib in typeLibCache.Values) {
                Marshal.ReleaseComObject(typeLib);
            }
        }
    }
}
