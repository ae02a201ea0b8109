/*
 * Plain holder naming a module method and its return and argument types for a DLL callback.
 */
namespace VBARuntime.Model
{
    using System;

    public class DllCallBackMethodInfo
    {
        public RuntimeModuleBase methodOwner;
        public string methodName;
        public Type returnType;
        public Type[] argTypes;
    }
}
