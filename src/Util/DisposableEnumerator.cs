/*
 * Adapts an IEnumerator to IDisposableEnumerator. Built from a VariantArray, it reads every
 * element into a list first; when the array holds Objects or Variants, it also adds a reference to
 * each non-null element. Dispose, or the finalizer if Dispose is never called, releases those
 * references once. Built from an existing enumerator, it only forwards calls.
 */
namespace VBARuntime.Util
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using VBARuntime.Model;
    using VBARuntime.Runtime;

    public class DisposableEnumerator : IDisposableEnumerator
    {
        IEnumerator enumerator;
        /// <summary>
        /// Elements this enumerator has added a reference to; null when no references were taken or
        /// after they are released.
        /// </summary>
        List<object> referencedElements;

        /// <summary>
        /// Wraps the given enumerator as is; no references are taken, so Dispose has nothing to
        /// release.
        /// </summary>
        public DisposableEnumerator(IEnumerator enumerator)
        {
            this.enumerator = enumerator;
        }

        public DisposableEnumerator(ref VariantArray varArr)
        {
            Array array = varArr.GetArrayObject();
            VBARuntimeException.EnsureNotNull(array, 92); // 不正な配列ｱｸｾｽ

            // VBA visits the elements with the first subscript varying fastest, over the declared
            // bounds, and reads each as an element read does (an unwritten typed element is its
            // type's default, not Empty).
            DllWrapper.VariantArrayHelper helper = new DllWrapper.VariantArrayHelper(varArr);
            List<object> elements = new List<object>();
            for (int i = 0; i < helper.Count; i++)
            {
                // Each element is copied into the list, so later assignments to array elements do
                // not change this enumeration.
                elements.Add(varArr.GetElement(helper.GetIndices(i), false));
            }
            enumerator = elements.GetEnumerator();

            if (enumerator != null)
            {
                VariantTypeCode  tcVariantArray = varArr.DeclaredTypeCode;
                // References are taken when the declared type code carries the Variant flag or its
                // value part is Object or Variant; arrays of plain value types skip this.
                bool create = ((tcVariantArray & VariantTypeCode.MaskVariant) != 0);

                if (!create)
                {
                    VariantTypeCode val_tc = (tcVariantArray & VariantTypeCode.MaskValue);

                    if (val_tc == VariantTypeCode.Object || val_tc == VariantTypeCode.Variant)
                    {
                        create = true;
                    }
                }

                if (create)
                {
                    referencedElements = new List<object>();
                    object obj = null;

                    // One pass over the list takes the references, then Reset rewinds it so the
                    // caller's first MoveNext starts at the first element.
                    while (enumerator.MoveNext())
                    {
                        obj = enumerator.Current;

                        if (obj != null)
                        {
                            VBAObjectManager.AddRefOfObject(obj);
                            referencedElements.Add(obj);
                        }
                    }

                    enumerator.Reset();
                }
            }
        }

        /// <summary>
        /// Releases the references if Dispose was never called.
        /// </summary>
        ~DisposableEnumerator()
        {
            Dispose();
        }

        public virtual object Current
        {
            get { return enumerator.Current; }
        }

        public virtual bool MoveNext()
        {
            return enumerator.MoveNext();
        }

        public virtual void Reset()
        {
            enumerator.Reset();
        }

        public virtual void Dispose()
        {
            // Release errors are swallowed and the list is cleared, so a second Dispose, or the
            // finalizer after an explicit Dispose, releases nothing again.
            if (referencedElements != null)
            {
                try
                {
                    foreach (var var in referencedElements)
                    {
                        VBAObjectManager.ReleaseRefOfObject(var);
                    }
                }
                catch
                {}

                referencedElements = null;
            }
        }
    }
}
