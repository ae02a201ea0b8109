// Stand-in for Interop.JsForms, the host application's forms library. It holds a form's state
// only and draws nothing: Show and Hide set Visible, loading and unloading add the form to and
// remove it from UserForms, and each step raises the .NET event of the form event that a VBA
// form gets at that point, for the host to route to the module's UserForm_* procedures.
using System.Collections;
using System.Collections.Generic;

namespace Interop.JsForms
{
    /// <summary>The handler of a form event without arguments.</summary>
    public delegate void FormEventHandler();

    /// <summary>The handler of QueryClose; a non-zero Cancel keeps the form loaded.</summary>
    public delegate void QueryCloseEventHandler(ref short Cancel, ref short CloseMode);

    /// <summary>
    /// A user form of the host application.
    /// </summary>
    public class UserForm
    {
        /// <summary>CloseMode of an unload by the macro's Unload statement (vbFormCode).</summary>
        public const short FormCode = 1;

        public event FormEventHandler Initialize;
        public event FormEventHandler Activate;
        public event QueryCloseEventHandler QueryClose;
        public event FormEventHandler Terminate;

        public string FormID { get; private set; }
        public bool Visible { get; set; }
        public bool Loaded { get; private set; }
        public bool Aborted { get; private set; }
        public bool __UnloadPrcessing { get; set; }

        public void __Initialize(string formID)
        {
            FormID = formID;
        }

        public void __Load()
        {
            if (Loaded)
            {
                return;
            }
            Loaded = true;
            Aborted = false;
            JsFormsGlobal.Forms.Add(this);
            Initialize?.Invoke();
        }

        /// <summary>Loads and shows the form; Modal changes nothing, as no window is drawn.</summary>
        public void Show(object Modal = null)
        {
            __Load();
            Visible = true;
            Activate?.Invoke();
        }

        public void Hide()
        {
            Visible = false;
        }

        /// <summary>Raises QueryClose; true when the handler cancelled the unload.</summary>
        public bool __QueryClose()
        {
            short cancel = 0;
            short closeMode = FormCode;
            QueryClose?.Invoke(ref cancel, ref closeMode);
            return cancel != 0;
        }

        /// <summary>Raises Terminate and ends the form, which leaves UserForms.</summary>
        public void __Terminate()
        {
            Terminate?.Invoke();
            __UnLoad(false);
        }

        public void __UnLoad(bool raiseEvents)
        {
            if (raiseEvents && __QueryClose())
            {
                return;
            }
            Visible = false;
            Loaded = false;
            JsFormsGlobal.Forms.Remove(this);
            if (raiseEvents)
            {
                __Terminate();
            }
        }

        public void __SetAbort()
        {
            Aborted = true;
        }
    }

    /// <summary>
    /// The loaded forms, in the order they were loaded.
    /// </summary>
    public class UserForms : IEnumerable
    {
        private readonly List<UserForm> forms = new List<UserForm>();

        public int Count
        {
            get { return forms.Count; }
        }

        public UserForm Item(int index)
        {
            return forms[index];
        }

        internal void Add(UserForm form)
        {
            forms.Add(form);
        }

        internal void Remove(UserForm form)
        {
            forms.Remove(form);
        }

        public IEnumerator GetEnumerator()
        {
            return forms.GetEnumerator();
        }
    }

    /// <summary>
    /// The forms library's global object, which forms' code reaches without qualification.
    /// </summary>
    public class JsFormsGlobal
    {
        internal static readonly UserForms Forms = new UserForms();

        public UserForms UserForms
        {
            get { return Forms; }
        }
    }
}
