/*
 * Describes one declared procedure parameter (passing mechanism, declared type, optional,
 * param-array and default value), and registers the object type name through VBAInteropUtil when
 * it is built.
 */
using VBARuntime.Util;

namespace VBARuntime.Model
{
    public class RuntimeParameter
    {
        public enum MechanismType
        {
            ByRef,
            ByVal
        }
        public MechanismType Mechanism { get; set; }
        public bool IsOptional { get; set; }
        public bool IsAny { get; set; }
        public bool IsParamArray { get; set; }
        public bool ParamArrayUnderOptionBase { get; set; }
        public object DefaultValue { get; set; }
        public VariantTypeCode VariantType { get; set; }
        /// <summary>
        /// ObjectType and ObjectTypeID are fixed at construction, while the other properties stay
        /// writable.
        /// </summary>
        public string ObjectType { get; private set; }
        public int ObjectTypeID { get; private set; }

        public RuntimeParameter(
            VariantTypeCode declaredType,
            string objectType,
            MechanismType mechanism,
            bool isOptional,
            bool isAny,
            bool isParamArray,
            object defaultValue)
        {
            this.VariantType = declaredType;
            this.ObjectType = objectType;
            // The ID comes from registering objectType with VBAInteropUtil, so building a
            // parameter has that registration as a side effect, even for a null type name.
            this.ObjectTypeID = VBAInteropUtil.RegistGUIDFunction(objectType);
            this.Mechanism = mechanism;
            this.IsOptional = isOptional;
            this.IsAny = isAny;
            this.IsParamArray = isParamArray;
            // This is always false after construction; only a later assignment sets it.
            this.ParamArrayUnderOptionBase = false;
            this.DefaultValue = defaultValue;
        }
    }
}
