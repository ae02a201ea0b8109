/*
 * Holds the runtime state of one VBA project. That state covers modules by name, the
 * compiled-method and compile-error tables, form IDs, the Err object, cached global COM objects,
 * class instances, DLL callback info, the Rnd generator and a table of emulated pointer IDs. The
 * constructor registers the project with its environment. A form's default instance moves between
 * `modules` and `unloadedFormModules`: UnloadFormModule records the form ID and drops the
 * instance, and the next GetFormModule recreates it through the module's creator method.
 * Initialise resets flags and open files before a run, and Dispose stops and releases the COM
 * wrappers this class holds references on.
 */
using System;
using VBARuntime.Runtime;
using VBARuntime.Util;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using System.Text;

namespace VBARuntime.Model {
    public class RuntimeProject : IDisposable {

        private RuntimeVBAEnvironment environment;
        /// <summary>
        /// Created on first use and keyed "typeLibKey_interfaceGuid". Each cached wrapper carries
        /// one Add that ClearGlobalObjects balances with Release.
        /// </summary>
        private Dictionary<String, IVBAComObject> globalObjects;

        /// <summary>
        /// Wrapper around `err`. It receives one Add in the constructor, which Dispose balances
        /// before setting this property to null.
        /// </summary>
        public IVBAComObject ComErrorObject { get; private set; }

        public bool RequestEnd { get; set;}

        public bool ExecutingProcedure { get; internal set; }
        public bool EndingProcedure { get; internal set; }


        /// <summary>
        /// Name of the generated static, parameterless method that creates a module instance.
        /// CreateFormModule, CreateNewFormModule and GetAutoInstanceVariable look it up in
        /// `moduleMethods`.
        /// </summary>
        public static String CREATOR_METHOD_NAME = "VBA$CreateInstance";
        public static String CLASS_INITIALIZER_NAME = "Class_Initialize";
        public static String CLASS_TERMINATOR_NAME = "Class_Terminate";
        public static String CLASS_INITIALIZER_INNER_NAME = "VBA$Class_Initialize";
        public static String CLASS_TERMINATOR_INNER_NAME = "VBA$Class_Terminate";


        /// <summary>
        /// Live modules by case-insensitive name. AddModule gives each entry an Add, and Dispose
        /// releases it.
        /// </summary>
        private Dictionary<String, IVBAComObject> modules = new Dictionary<String, IVBAComObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Form name to form ID for forms whose default instance is unloaded. GetFormModule uses
        /// the ID to recreate the instance and then removes the entry.
        /// </summary>
        private Dictionary<String, String> unloadedFormModules = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Class and form instances that are not default instances. Destroyed entries stay in the
        /// list until MaintenanceClassModuleList prunes them.
        /// </summary>
        private List<IVBAComObject> classModuleInstances = new List<IVBAComObject>();

        /// <summary>
        /// Module name to method name to compiled method; both levels ignore case. The
        /// compile-error table below has the same shape.
        /// </summary>
        private Dictionary<String, Dictionary<String, RuntimeMethodInfo>> moduleMethods = new Dictionary<String, Dictionary<String, RuntimeMethodInfo>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<String, Dictionary<String, Exception>> moduleCompileErrors = new Dictionary<String, Dictionary<String, Exception>>(StringComparer.OrdinalIgnoreCase);

        private Dictionary<String, String> formIDs = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
        private ErrObject err = new ErrObject();

        private Dictionary<int, DllCallBackMethodInfo> callbackMethodInfos = new Dictionary<int, DllCallBackMethodInfo>();

        private PtrFuncEmulator ptrEmulator = new PtrFuncEmulator();

        /// <summary>
        /// Stays null until the first Randomize, or until Rnd creates it through Randomize.
        /// `lastRndValue` keeps the last draw so Rnd can repeat it.
        /// </summary>
        private Random rand = null;
        private float lastRndValue;

        private List<VBARuntime.Runtime.DllCallBackAssembly> dllCallBackList = new List<VBARuntime.Runtime.DllCallBackAssembly>();

        internal bool IsDisposed{ get; private set; }

        public RuntimeProject(String name, RuntimeVBAEnvironment environment){
            // The ErrObject gets its project before it is wrapped, and the Add keeps the wrapper
            // alive until Dispose.
            err.Project = this;
            this.ComErrorObject = VBAInteropUtil.CreateIVBAComObjectFunction(err);
            this.ComErrorObject.Add();
            this.environment = environment;
            this.environment.AddProject(name, this);
            this.RequestEnd = false;

            this.ExecutingProcedure = false;
            this.EndingProcedure = false;
            this.IsDisposed = false;
        }

        /// <summary>
        /// Lookup order is the environment's shared objects first, then this project's cache. With
        /// no environment the result is null. Otherwise the coclass is created from the
        /// environment's type library, wrapped, given an Add and cached. A COMException goes to
        /// EnsureHRESULT and the method returns null.
        /// </summary>
        public IVBAComObject GetGlobalObject(String typeLibKey, String interfaceGuid, String coclassGuid){
            IVBAComObject retval = null;
            if (this.GetEnvironment() != null) {
                retval = this.GetEnvironment().GetGlobalObject(typeLibKey, interfaceGuid);
                if (retval != null) {
                    return retval;
                }
            }

            // With typeLibKey "K" and interfaceGuid "G", the key is "K_G". The lookup ignores
            // case.
            StringBuilder keyBuilder = new StringBuilder();
            keyBuilder.Append(typeLibKey);
            keyBuilder.Append("_");
            keyBuilder.Append(interfaceGuid);
            String key = keyBuilder.ToString();
            if (globalObjects != null && globalObjects.TryGetValue(key, out retval)) {
                return retval;
            }

            // Without an environment there is no TypeLibManager to create from, so `retval` is
            // still null here.
            if (this.GetEnvironment() == null) {
                return retval;
            }

            //
            // Not cached so create it.
            //
            ITypeLib typeLib = this.GetEnvironment().TypeLibManager.GetTypeLib(typeLibKey);
            if (typeLib != null) {
                Guid coclassGuidObj = new Guid(coclassGuid);

                ITypeInfo typeInfo;
                typeLib.GetTypeInfoOfGuid(ref coclassGuidObj, out typeInfo);
                if (typeInfo != null) {
                    try {
                        Guid iidVal = new Guid(VBAInteropUtil.IUnknownGuid.ToByteArray());
                        Object rv = null;
                        // A null outer object means no aggregation, and the requested IID is
                        // IUnknown.
                        typeInfo.CreateInstance(null, ref iidVal, out rv);
                        if (rv != null) {
                            //
                            // Wrap object with container.
                            //
                            retval = VBAInteropUtil.CreateIVBAComObjectFunction(rv);
                            if (retval != null) {
                                // This Add is the reference that ClearGlobalObjects later
                                // releases.
                                retval.Add();
                                if (globalObjects==null) {
                                    globalObjects = new Dictionary<String, IVBAComObject>(StringComparer.OrdinalIgnoreCase);
                                }
                                globalObjects.Add(key, retval);
                            }
                        }
                    } catch (COMException e) {
                        VBAInteropUtil.EnsureHRESULT(e.ErrorCode);
                    } finally {
                        // The type info is released whether or not creation succeeded or threw.
                        Marshal.ReleaseComObject(typeInfo);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Each Release balances the Add made when the object was cached. The dictionary stays
        /// allocated but empty.
        /// </summary>
        public void ClearGlobalObjects(){
            if (globalObjects == null) {
                return;
            }

            foreach (IVBAComObject comObject in globalObjects.Values) {
                if (comObject != null) {
                    comObject.Release();
                }
            }
            globalObjects.Clear();
        }

        public RuntimeVBAEnvironment GetEnvironment() {
            return this.environment;
        }

        public ErrObject GetErrObject(){
            return err;
        }
        
        /// <summary>
        /// Dictionary.Add throws ArgumentException if the name is already registered, ignoring
        /// case.
        /// </summary>
        public void AddFormID(String name, String formID) {
            this.formIDs.Add(name, formID);
        }
        /// <summary>
        /// Returns null for an unknown form name instead of throwing.
        /// </summary>
        public String GetFormID(String name) {
            if (!this.formIDs.ContainsKey(name)) {
                return null;
            }

            return this.formIDs[name];
        }

        /// <summary>
        /// The Add comes before storing. A duplicate name still throws from Dictionary.Add.
        /// </summary>
        public void AddModule(String name, IVBAComObject module){
            module.Add();
            this.modules.Add(name, module);
        }

        /// <summary>
        /// Drops the name's unload, method and compile-error entries, then disposes the module
        /// wrapper and removes it when present.
        /// </summary>
        public void DeleteModule(String name) {
            this.unloadedFormModules.Remove(name);
            this.moduleMethods.Remove(name);
            this.moduleCompileErrors.Remove(name);

            IVBAComObject mod = this.GetModuleComObject(name);
            if (mod != null) {
                mod.Dispose();
                this.modules.Remove(name);
            }
        }

        /// <summary>
        /// Raises runtime error 361 when the form has no form ID or no dispatch wrapper. The
        /// unload-processing flag stops a nested unload of the same module from starting again.
        /// </summary>
        public void UnloadFormModule(RuntimeModuleBase mod) {
            String name = mod.ModuleName;
            String formID = this.GetFormID(name);

            VBARuntimeException.EnsureNotNull(formID, 361);
            VBARuntimeException.EnsureNotNull(mod.DispatchWrapper, 361);

            // avoid infinitely unloading form recursively
            if (mod.getUnloadPrcessing()) {
                return;
            }
            mod.setUnloadPrcessing(true);

            // When QueryClose returns true the unload is cancelled. The processing flag is cleared
            // only when the module has a UserForm.
            if (mod.QueryClose()) {
                if (mod.GetUserForm() != null) {
                    mod.setUnloadPrcessing(false);
                }
                return;
            }

            if (mod.GetUserForm() != null) {
                mod.Hide();
                mod.Terminate();
            }

            // For a default instance, the form ID is parked so GetFormModule can recreate it. The
            // wrapper moves to `classModuleInstances` so FindFormModule, HideAllUserForm and
            // Dispose still see it. The name leaves `modules` before Release drops the reference
            // held there.
            if (mod.DefaultInstanceVariable) {
                mod.DefaultInstanceVariable = false;

                this.unloadedFormModules.Add(name, formID);
                this.classModuleInstances.Add(mod.DispatchWrapper);
                this.modules.Remove(name);

                if (mod.GetUserForm() != null) {
                    mod.setUnloadPrcessing(false);
                }
                mod.Release();
            } else {
                if (mod.GetUserForm() != null) {
                    mod.setUnloadPrcessing(false);
                }
            }
        }

        /// <summary>
        /// Only assigning Nothing has an effect: it unloads the loaded default instance. Assigning
        /// an object passes the check and changes nothing, and any other value raises
        /// ObjectRequired.
        /// </summary>
        public void SetFormModule(String name, VBAObjectManager objMan, Variant obj) {
            VBARuntimeException.Ensure(obj.IsNothingType() || obj.IsObjectType(), VBARtError.ObjectRequired);

            if (obj.IsNothingType()) {
                if (this.unloadedFormModules.ContainsKey(name)) {
                    return;
                }

                RuntimeModuleBase mod = GetModule(name);
                if (mod != null) {
                    this.UnloadFormModule(mod);
                } 
            }
        }

        /// <summary>
        /// Recreates a default instance that was unloaded, using the stored form ID, then returns
        /// whatever `modules` holds under the name, which may be null.
        /// </summary>
        public RuntimeModuleBase GetFormModule(String name, VBAObjectManager objMan) {
            if (this.unloadedFormModules.ContainsKey(name)) {
                String formID = this.unloadedFormModules[name];

                CreateFormModule(name, formID, objMan);

                this.unloadedFormModules.Remove(name);
            }

            return GetModule(name);
        }

        /// <summary>
        /// Enumerates the live dictionary, so changing `modules` during enumeration makes the
        /// enumerator throw.
        /// </summary>
        public Dictionary<String, IVBAComObject>.Enumerator GetModuleEnumerator() {
            return this.modules.GetEnumerator();
        }

        public RuntimeModuleBase GetModule(String name) {
            IVBAComObject comObj = GetModuleComObject(name);
            if (comObj != null) {
                return comObj.GetRuntimeModuleBase();
            }

            return null;
        }

        public IVBAComObject GetModuleComObject(String name) {
            if (this.modules.ContainsKey(name)) {
                return this.modules[name];
            }

            return null;
        }

        /// <summary>
        /// Unlike AddModule, this makes no Add call. Dispose only stops these instances.
        /// </summary>
        public void AddClassModule(IVBAComObject module){
            classModuleInstances.Add(module);
        }

        /// <summary>
        /// The first pass only checks for a destroyed entry, so the list is rebuilt only when
        /// something needs pruning. The rebuild also drops null entries.
        /// </summary>
        internal void MaintenanceClassModuleList(){
            bool needRemoval = false;
            foreach (IVBAComObject comObj in this.classModuleInstances) {
                if (comObj != null && comObj.IsDestroyed()) {
                    needRemoval = true;
                    break;
                }
            }
            if (!needRemoval) {
                return; //passed
            }

            List<IVBAComObject> oldlist = this.classModuleInstances;
            this.classModuleInstances = new List<IVBAComObject>();
            foreach (IVBAComObject comObj in oldlist) {
                if (comObj != null && !comObj.IsDestroyed()) {
                    classModuleInstances.Add(comObj);
                }
            }
            oldlist.Clear();
        }

        /// <summary>
        /// Updates the module method.
        /// </summary>
        /// <param name="moduleName">Module name.</param>
        /// <param name="methodName">Method name.</param>
        /// <param name="method">Method.</param>
        public void SetModuleMethod(String moduleName, String methodName, RuntimeMethodInfo method) {
            // The inner case-insensitive table is created with the module's first method. Setting
            // the same method name again overwrites it.
            if (!moduleMethods.ContainsKey(moduleName)) {
                moduleMethods[moduleName] = new Dictionary<String,RuntimeMethodInfo>(StringComparer.OrdinalIgnoreCase);
            }
            moduleMethods[moduleName][methodName] = method;
        }

        /// <summary>
        /// Returns null when either the module or the method is unknown.
        /// </summary>
        public RuntimeMethodInfo GetModuleMethod(String moduleName, String methodName) {
            if (this.moduleMethods.ContainsKey(moduleName)) {
                RuntimeMethodInfo mi = null;
                if (this.moduleMethods[moduleName].TryGetValue(methodName, out mi)) {
                    return mi;
                }
            }

            return null;
        }

        /// <summary>
        /// Stores per module and method like SetModuleMethod. A later error for the same method
        /// replaces the earlier one.
        /// </summary>
        public void SetModuleCompileError(String moduleName, String methodName, Exception e){
            if (!moduleCompileErrors.ContainsKey(moduleName)) {
                moduleCompileErrors[moduleName] = new Dictionary<String, Exception>(StringComparer.OrdinalIgnoreCase);
            }
            moduleCompileErrors[moduleName][methodName] = e;
        }

        public Exception GetModuleCompileError(String moduleName, String methodName) {
            if (this.moduleCompileErrors.ContainsKey(moduleName)) {
                Exception ex = null;
                if (this.moduleCompileErrors[moduleName].TryGetValue(methodName, out ex)) {
                    return ex;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first error in Dictionary enumeration order, which is not guaranteed to be
        /// insertion order, or null when none are recorded.
        /// </summary>
        public Exception GetFirstModuleCompileError(){
            foreach (Dictionary<String, Exception> methodErrors in this.moduleCompileErrors.Values) {
                foreach (Exception e in methodErrors.Values) {
                    return e;
                }
            }

            return null;
        }

        /// <summary>
        /// Invokes the creator statically with no arguments and initialises the result as the
        /// form's default instance. If no creator is registered, `objectCreator` is null and the
        /// call throws NullReferenceException.
        /// </summary>
        internal RuntimeModuleBase CreateFormModule(String name, String formID, VBAObjectManager vbaComObjectManager) {
            RuntimeMethodInfo objectCreator = this.GetModuleMethod(name, CREATOR_METHOD_NAME);
            RuntimeModuleBase module = (RuntimeModuleBase)(objectCreator.Method.Invoke(null, null));
            module.InitialiseFormDefaultInstance(name, this, formID, vbaComObjectManager);
            return module;
        }

        /// <summary>
        /// Same creation path as CreateFormModule, but the result is initialised as a separate
        /// class instance rather than the default instance.
        /// </summary>
        public RuntimeModuleBase CreateNewFormModule(String name, String formID, VBAObjectManager vbaComObjectManager) {
            RuntimeMethodInfo objectCreator = this.GetModuleMethod(name, CREATOR_METHOD_NAME);
            RuntimeModuleBase module = (RuntimeModuleBase)(objectCreator.Method.Invoke(null, null));
            module.InitialiseForClassModule(name, this, formID, vbaComObjectManager);
            return module;
        }

        /// <summary>
        /// The argument must be a ByRef object variant, otherwise runtime error -1 is raised. If
        /// the referenced variable holds no object, a new instance is created and stored through
        /// the reference with reference counting. The same variant is returned either way.
        /// </summary>
        public static Variant GetAutoInstanceVariable(Variant byRefVar, String moduleName, String formID, VBAObjectManager objMng, RuntimeProject prj) {
            VBARuntimeException.Ensure(byRefVar.IsObjectType() && byRefVar.IsByRefType(), -1);

            if (byRefVar.GetObject() == null) {
                RuntimeMethodInfo objectCreator = prj.GetModuleMethod(moduleName, CREATOR_METHOD_NAME);
                RuntimeModuleBase module = (RuntimeModuleBase)(objectCreator.Method.Invoke(null, null));
                Variant newInstance = Variant.CreateObject(module.InitialiseForClassModule(moduleName, prj, formID, objMng));
                byRefVar.SetValueWithRefCounter(newInstance);
            }

            return byRefVar;
        }

        /// <summary>
        /// The first info registered for a key wins, and later registrations are ignored.
        /// </summary>
        public void AddCallBackInfo(int key, DllCallBackMethodInfo info) {
            if (!callbackMethodInfos.ContainsKey(key)) {
                callbackMethodInfos[key] = info;
            }
        }

        public DllCallBackMethodInfo GetCallBackInfo(int key) {
            if (callbackMethodInfos.ContainsKey(key)) {
                return callbackMethodInfos[key];
            }
            return null;
        }

        /// <summary>
        /// A missing argument counts as 1. Positive values draw a new number, 0 repeats the last
        /// one, and negative values reseed before drawing. Example: the first Rnd() seeds with 0,
        /// which draws once, and then draws again, so it returns the second value of Random(0).
        /// Rnd(-2) calls Randomize(-2) and returns that reseed's first draw, the same value on
        /// every call.
        /// </summary>
        public float Rnd(Variant number) {
            float floatNumber = (number.IsMissingType()) ? 1f : number.ToSingle();

            // Positive or missing arguments seed with 0. A zero or negative argument becomes the
            // seed itself.
            if (rand == null || floatNumber < 0) {
                if (number.IsMissingType() || number.ToSingle() > 0) {
                    this.Randomize(Variant.CreateSingle(0));
                } else {
                    this.Randomize(number);
                }
            }

            // For zero or negative arguments no further draw happens, so `lastRndValue` is
            // returned unchanged.
            if (floatNumber > 0) {
                lastRndValue = (float)this.rand.NextDouble();
            }

            return lastRndValue;
        }

        /// <summary>
        /// A missing argument uses the parameterless Random constructor. Otherwise the value is
        /// truncated toward zero to an int seed, so 2.9 seeds 2. One value is always drawn into
        /// `lastRndValue`, which is what Rnd returns for non-positive arguments.
        /// </summary>
        public System.Random Randomize(Variant number) {
            if (number.IsMissingType()) {
                rand = new System.Random();
            } else {
                float floatNumber = number.ToSingle();
                try {
                    int intSeed = (int)floatNumber;
                    rand = new System.Random(intSeed);
                } catch (OverflowException) {
                    rand = new System.Random ();
                }
            }

            lastRndValue = (float)this.rand.NextDouble();

            return rand;
        }

        /// <summary>
        /// Gives objects integer IDs through WeakReferences, so an ID does not keep its target
        /// alive. Each object and type pair gets one ID, and dead entries are purged by `maintain`
        /// on every add and get.
        /// </summary>
        private class PtrFuncEmulator {
            /// <summary>
            /// The first ID issued is 134217728, and each new one is one higher. IDs are never
            /// reused.
            /// </summary>
            private int currentId = 134217728;
            private Dictionary<int, WeakReference> table = new Dictionary<int, WeakReference>();
            private Dictionary<WeakReference, int> rtable = new Dictionary<WeakReference, int>();
            private Dictionary<int, PtrType> types = new Dictionary<int, PtrType>();

            public PtrFuncEmulator() {
            }

            public int add(Object obj, PtrType type) {
                maintain();

                WeakReference wref = new WeakReference(obj);
                // The reverse table is keyed by WeakReference instances, which compare by
                // reference, so finding an existing object needs this linear scan of the targets.
                foreach (KeyValuePair<WeakReference, int> item in rtable) {
                    if (item.Key.Target == obj && types[item.Value] == type) {
                        return item.Value;
                    }
                }

                int id = this.currentId++;
                rtable[wref] = id;
                types[id] = type;
                table[id] = wref;
                return id;
            }

            /// <summary>
            /// Does not call `maintain`, so it can still report the type of an ID whose target has
            /// died since the last add or get.
            /// </summary>
            public PtrType getType(int id) {
                if (types.ContainsKey(id)) {
                    return types[id];
                }
                return PtrType.Error;
            }

            /// <summary>
            /// Returns null for an unknown ID, a dead target, or a type that does not match the one
            /// the ID was issued for.
            /// </summary>
            public Object get(int id, PtrType type) {
                maintain();

                if (table.ContainsKey(id) && types.ContainsKey(id) && types[id] == type) {
                    return table[id].Target;
                }

                return null;
            }

            /// <summary>
            /// Dead entries are collected first because removing from `table` while enumerating it
            /// would throw InvalidOperationException.
            /// </summary>
            public void maintain() {
                System.Collections.ArrayList deleteItems = new System.Collections.ArrayList();
                foreach (KeyValuePair<int, WeakReference> item in table) {
                    if (!item.Value.IsAlive) {
                        deleteItems.Add(item);
                    }
                }

                foreach (KeyValuePair<int, WeakReference> item in deleteItems) {
                    table.Remove(item.Key);
                    rtable.Remove(item.Value);
                    types.Remove(item.Key);
                }
            }
        }

        /// <summary>
        /// Error is what GetPtrType returns for an ID that is not in the table.
        /// </summary>
        public enum PtrType {
            Error = -1,
            StrPtr = 1,
            VarPtr = 2
        }

        public PtrType GetPtrType(int id) {
            return this.ptrEmulator.getType(id);
        }

        /// <summary>
        /// Only a ByRef variant has a referenced target. Other variants get 0, which is below the
        /// first ID ever issued.
        /// </summary>
        public int AddStrPtr(ref Variant var) {
            if (var.IsByRefType()) {
                return ptrEmulator.add(var.objValue, PtrType.StrPtr);
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Returns an empty Variant when the ID is unknown, dead or not a StrPtr. Otherwise it
        /// returns a ByRef variant over the same target.
        /// </summary>
        public Variant GetStrPtr(int id) {
            Object targ = ptrEmulator.get(id, PtrType.StrPtr);
            if (targ==null) {
                return new Variant();
            } else {
                return Variant.CreateByRefVariant(targ);
            }
        }

        public int AddVarPtr(ref Variant var) {
            if (var.IsByRefType()) {
                return ptrEmulator.add(var.objValue, PtrType.VarPtr);
            } else {
                return 0;
            }
        }

        public Variant GetVarPtr(int id) {
            Object targ = ptrEmulator.get(id, PtrType.VarPtr);
            if (targ == null) {
                return new Variant();
            } else {
                return Variant.CreateByRefVariant(targ);
            }
        }

        /// <summary>
        /// Callback assemblies are only held in this list until Dispose clears it.
        /// </summary>
        public void addDllCallBack(DllCallBackAssembly cbAssembly) {
            dllCallBackList.Add(cbAssembly);
        }

        /// <summary>
        /// IsDisposed is set before anything is torn down. Class instances are only stopped, while
        /// module wrappers are stopped and released to balance AddModule's Add.
        /// </summary>
        public void Dispose() {
            this.IsDisposed = true;

            this.moduleCompileErrors.Clear();

            foreach (IVBAComObject comObj in this.classModuleInstances) {
                if (!comObj.IsDestroyed()) {
                    comObj.StopInvoke();
                }
            }
            this.classModuleInstances.Clear();
            foreach (IVBAComObject comObj in this.modules.Values) {
                comObj.StopInvoke();
                comObj.Release();
            }

            this.modules.Clear();
            this.moduleMethods.Clear();
            this.unloadedFormModules.Clear();
            this.formIDs.Clear();

            // This balances the constructor's Add, and afterwards ComErrorObject reads as null.
            this.ComErrorObject.StopInvoke ();
            this.ComErrorObject.Release ();
            this.ComErrorObject = null;

            this.ClearGlobalObjects();
            dllCallBackList.Clear();
        }

        /// <summary>
        /// Searches live modules first, then class instances, comparing the UserForm by reference
        /// and skipping destroyed wrappers. Returns null when nothing matches.
        /// </summary>
        public VBARuntime.Model.RuntimeModuleBase FindFormModule(Interop.JsForms.UserForm jsform) {
            RuntimeModuleBase mb;
            foreach (IVBAComObject comObj in this.modules.Values) {
                if (!comObj.IsDestroyed()) {
                    mb = comObj.GetRuntimeModuleBase();
                    if (mb != null && object.ReferenceEquals(jsform, mb.GetUserForm ())) {
                        return mb;
                    }
                }
            }

            foreach (IVBAComObject comObj in this.classModuleInstances) {
                if (!comObj.IsDestroyed()) {
                    mb = comObj.GetRuntimeModuleBase();
                    if (mb != null && object.ReferenceEquals(jsform, mb.GetUserForm())) {
                        return mb;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Forms are gathered from both collections before any form method is called, so these
        /// enumerations finish first.
        /// </summary>
        public void HideAllUserForm() {
            List<Interop.JsForms.UserForm> formList = new List<Interop.JsForms.UserForm>();
            Interop.JsForms.UserForm form;
            foreach (IVBAComObject comObj in this.classModuleInstances) {
                if (!comObj.IsDestroyed()) {
                    if (comObj.GetRuntimeModuleBase() != null) {
                        form = comObj.GetRuntimeModuleBase().GetUserForm();
                        if (form != null) {
                            formList.Add(form);
                        }
                    }
                }
            }

            foreach (IVBAComObject comObj in this.modules.Values) {
                if (!comObj.IsDestroyed()) {
                    if (comObj.GetRuntimeModuleBase() != null) {
                        form = comObj.GetRuntimeModuleBase().GetUserForm();
                        if (form != null) {
                            formList.Add(form);
                        }
                    }
                }
            }

            // Every collected form is flagged to abort, and only visible forms are hidden first. A
            // form found in both collections is handled twice.
            foreach (Interop.JsForms.UserForm userform in formList) {
                if (userform.Visible) {
                    userform.Hide();
                }
                userform.__SetAbort();
            }
        }

        /// <summary>
        /// Re-initialises each module with a runtime base, closes files, prunes destroyed class
        /// instances and clears the run-state flags.
        /// </summary>
        internal void Initialise () {
            // for form modules
            foreach (IVBAComObject comObj in this.modules.Values) {
                if (comObj.GetRuntimeModuleBase() != null) {
                    comObj.GetRuntimeModuleBase().Initialise();
                }
            }

            VBARuntime.Runtime.FileSystem.FileClose(new int[0]);//close all opened files

            this.MaintenanceClassModuleList();
            this.RequestEnd = false;
            this.ExecutingProcedure = false;
            this.EndingProcedure = false;
        }
    }
}
