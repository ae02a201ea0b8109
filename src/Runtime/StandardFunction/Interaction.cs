/*
 * Implements VBA's interaction standard functions as static methods that take and return runtime
 * Variant values. Most methods unwrap their Variant arguments and delegate to
 * Microsoft.VisualBasic.Interaction, or to native entry points in oleaut32.dll and VBAObject.dll.
 * Library failures become VBA runtime error numbers through VBARuntimeException. CreateObject and
 * GetObject wrap the COM objects they obtain through VBAInteropUtil and register them with the
 * caller's VBAObjectManager. The dialog functions reset the escape-key state of
 * RuntimeVBAEnvironment after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

using VBARuntime.Model;
using VBARuntime.Util;


namespace VBARuntime.Runtime.StandardFunction
{
	/// <summary>
	/// Every member is static and no fields exist, so callers pass the module and object manager
	/// explicitly wherever environment data or object tracking is needed.
	/// </summary>
	public class Interaction
	{
		/// <summary>
		/// Returns an HRESULT, where 0 means success, and hands the picture back through the out
		/// parameter. The file name is marshaled as a VARIANT, so LoadPicture's string goes in
		/// boxed as a variant.
		/// </summary>
		[DllImport("oleaut32.dll")]
		internal extern static int OleLoadPictureFileEx(
			[In, MarshalAs(UnmanagedType.Struct)] Object varFileName,
			[In] int xSizeDesired,
			[In] int ySizeDesired,
			[In] int dwFlags,
			[MarshalAs(UnmanagedType.Interface)] out object lplpdisPicture
		);

		/// <summary>
		/// Used by SavePicture; the picture goes as a COM interface pointer and the path as a BSTR.
		/// The returned HRESULT is mapped to runtime error numbers by the caller.
		/// </summary>
		[DllImport("oleaut32.dll")]
		internal extern static int OleSavePictureFile(
			[MarshalAs(UnmanagedType.Interface)]
		object lpdisPicture,
			[MarshalAs(UnmanagedType.BStr)] string bstrFileName
		);

		/// <summary>
		/// Bound by the export name SendKeys under a different managed name so it does not clash
		/// with the public SendKeys method; the keys travel as a UTF-16 pointer and Wait as a
		/// 4-byte Win32 BOOL.
		/// </summary>
		[DllImport("VBAObject.dll", EntryPoint="SendKeys")]
		[SuppressUnmanagedCodeSecurity]
		extern private static bool DoSendKeys([MarshalAs(UnmanagedType.LPWStr)] string Keys, [MarshalAs(UnmanagedType.Bool)] bool Wait);

		/// <summary>
		/// A non-array Variant yields null rather than an empty array; otherwise each element is
		/// read by running index from 0 to Length-1 and replaced by its underlying COM object.
		/// </summary>
		private static Object [] ToObjectArray(Variant var)
		{
			Object [] objArray = null;
			if( var.IsArrayType(true) ){
				VariantArray varArray = var.GetArray();
				// The ensured array object is only used for its length; the element values
				// themselves come from GetElement.
				Array objArr = varArray.GetEnsuredArrayObject();
				objArray = new Object[objArr.Length];
				for(int i=0; i < objArr.Length; i++ ){
					Variant var2 = varArray.GetElement(i);
					objArray[i] = VBAInteropUtil.GetComObject(var2.ToObject());
				}
			}
			return objArray;
		}

		/// <summary>
		/// Performs a late-bound call of ProcName on ObjectRef. An array Args is flattened into
		/// positional Variants with empty names. Method and Get return the call's value, while Let
		/// and Set return Null.
		/// </summary>
		public static Variant CallByName(Variant ObjectRef, string ProcName, int UseCallType, Variant Args, VBAObjectManager objMgn) {
			Variant retVar = Variant.CreateNull();
			Variant [] varList = null;
			string [] namedArray = null;

			if( Args.IsArrayType() ){
				VariantArray arg = Args.ArrayValue();
				varList = new Variant[ arg.Length ];
				namedArray = new string[ arg.Length ];
				// For property assignment the value to assign is the last element of Args, but it
				// is passed first, so the elements are rotated right by one. Example: Args = (1,
				// 2, V) gives varList = (V, 1, 2).
				if( (UseCallType & (int)Microsoft.VisualBasic.CallType.Let) != 0 ||
				    (UseCallType & (int)Microsoft.VisualBasic.CallType.Set) != 0 ){
					for(int i=0; i < varList.Length - 1; i++ ){
						varList[i+1] = arg.GetElement(i);
						namedArray[i+1] = string.Empty;
					}
					// Guards the rotation for an empty Args array, where there is no last element
					// to move to the front.
					if( varList.Length != 0 ){
						varList[0] = arg.GetElement(varList.Length - 1);
						namedArray[0] = string.Empty;
					}
				}else{
					for(int i=0; i < varList.Length; i++ ){
						varList[i] = arg.GetElement(i);
						namedArray[i] = string.Empty;
					}
				}
			}else{
				varList = new Variant[0];
				namedArray = new string[0];
			}

			// UseCallType is matched exactly, so a value other than the four single call types,
			// such as a combination of flags, makes no call and returns Null.
			switch( (Microsoft.VisualBasic.CallType)UseCallType ){
			case Microsoft.VisualBasic.CallType.Method:
				// Method and Get pass no name array; Let and Set pass the all-empty name array
				// built above.
				retVar = VBAInteropUtil.LateCallFunction.Invoke(ObjectRef, objMgn, ProcName, varList, null, null, false);
				break;
			case Microsoft.VisualBasic.CallType.Get:
				retVar = VBAInteropUtil.LateGetFunction.Invoke(ObjectRef, objMgn, ProcName, varList, null, null);
				break;
			case Microsoft.VisualBasic.CallType.Let:
				VBAInteropUtil.LateLetFunction.Invoke(ObjectRef, objMgn, ProcName, varList, namedArray, null);
				break;
			case Microsoft.VisualBasic.CallType.Set:
				VBAInteropUtil.LateSetFunction.Invoke(ObjectRef, objMgn, ProcName, varList, namedArray, null);
				break;
			default:
				break;
			}

			return retVar;
		}

		/// <summary>
		/// Returns the Index-th element, counted from 1, of the Choice array; the double is
		/// truncated toward zero, so 2.9 selects the second element. An index below 1, past the end
		/// or at or above the Int32 limit gives Null instead of an error, and so does a non-array
		/// Choice.
		/// </summary>
		public static Variant Choose(double Index, Variant Choice)
		{
			// Checked before the cast because C# leaves the result of casting an out-of-range
			// double to int unspecified.
			if( 2147483647.0 <= Index ){
				return Variant.CreateNull();
			}
			int index = (int)Index;
			if( index < 1 ){
				return Variant.CreateNull();
			}
			// Choice is passed through ChangeValue before the array test, so both the test and the
			// element read see the value it leaves behind.
			Choice.ChangeValue();
			if( Choice.IsArrayType() ){
				VariantArray arg = Choice.GetArray();
				if( index > arg.Length ){
					return Variant.CreateNull();
				}
				// Subtracting one turns the 1-based VBA index into the 0-based element position.
				return arg.GetElement(index - 1);
			}
			return Variant.CreateNull();
		}

		public static  Variant Command()
		{
			return Variant.CreateString(CommandS());
		}

		/// <summary>
		/// Any failure from the library call becomes error -1; the compiler still requires the
		/// return after the catch block.
		/// </summary>
		public static string CommandS()
		{
			try{
				return Microsoft.VisualBasic.Interaction.Command();
			}catch{
				VBARuntimeException.ThrowException(-1);
			}
			return null;
		}

		/// <summary>
		/// Creates a COM object by ProgID, optionally on serverName, after rewriting the ProgID's
		/// library prefix through the environment's TypeLibAlias table.
		/// </summary>
		public static Variant CreateObject(
			string progId,
			string serverName,
			RuntimeModuleBase module,
			VBAObjectManager objMng
		)
		{
			if( progId != null ){
				// Only the text before the first dot is looked up, and a ProgID without a dot is
				// used unchanged. Example: with alias Lib -> Real, "Lib.App.1" becomes
				// "Real.App.1".
				int pos = progId.IndexOf('.');
				if( 0 <= pos ){
					Dictionary<string,string> dic = module.GetEnvironment().TypeLibAlias;
					string key = progId.Substring(0, pos);
					if( dic.ContainsKey(key) ){
						progId = dic[key] + progId.Substring(pos);
					}
				}
			}

			try{
				Object retObj = Microsoft.VisualBasic.Interaction.CreateObject(progId, serverName);

				// The runtime's COM wrapper replaces the raw object when one can be created;
				// otherwise the raw object itself goes into the Variant.
				IVBAComObject vbaObj = VBAInteropUtil.CreateIVBAComObjectFunction.Invoke(retObj);
				if( vbaObj != null ){
					retObj = vbaObj;
				}

				// Registers the wrapper with the caller's object manager; a null manager skips
				// registration.
				if( objMng != null ){
					objMng.Add(vbaObj);
				}
				return Variant.CreateObject(retObj);
			}catch(Exception ex ){
				// An exact comparison against one fixed message text selects 462; every other
				// failure becomes 429.
				if( ex.Message.Equals("リモート サーバー コンピュータが存在しないか、利用できません。") ){
					// こういうときのみ462が欲しいエラーになるが、他のエラーと区別つく方法がわからないので適当
					VBARuntimeException.ThrowException(462);
				}
				// それ以外のエラーは429出でほしいエラーなので、とりあえず429にしておく
				VBARuntimeException.ThrowException(429);
			}
			return Variant.CreateNull();
		}

		/// <summary>
		/// Any failure while pumping messages becomes error -1.
		/// </summary>
		public static int DoEvents()
		{
			// Windowsメッセージを吸い上げることで、Thread.Sleep()などの処理が有効になり、CPU時間が他に回る
			try{
				System.Windows.Forms.Application.DoEvents();
			}catch{
				VBARuntimeException.ThrowException(-1);
			}
			return 0;		// .NET Framework では常に0になるので同じにしておく
		}

		public static Variant Environ(Variant Key)
		{
			return Variant.CreateString(EnvironS(Key));
		}

		/// <summary>
		/// Numeric keys pick an environment entry by position from 1 to 255, and any position
		/// outside that range gives error 5. String keys look a variable up by name. Booleans that
		/// do not take the numeric branch are rejected with error 5 rather than being read as a
		/// name.
		/// </summary>
		public static string EnvironS(Variant Key)
		{
			if( Key.IsNumericType(true) ){
				int n = Key.ToLong();
				if( n < 1 || 255 < n ){
					VBARuntimeException.ThrowException(5);
				}

				return Microsoft.VisualBasic.Interaction.Environ(n);
			}else if(Key.IsBooleanType(true)){
				// Boolean型ならTypeMismatch
				VBARuntimeException.ThrowException(5);
			}else{
				string s = Key.ToString();

				// Key が Empty("") なら FunctionCallFail
				if( s.Length == 0){
					VBARuntimeException.ThrowException(5);
				}

				return Microsoft.VisualBasic.Interaction.Environ(s);
			}
			return null;
		}

		/// <summary>
		/// Returns the attribute bits as an int; a missing file gives error 53 and any other
		/// failure gives -1.
		/// </summary>
		public static int GetAttr(string PathName)
		{
			try{
				return (int)Microsoft.VisualBasic.FileSystem.GetAttr(PathName);
			}catch(System.IO.FileNotFoundException){
				VBARuntimeException.ThrowException(53);
			}catch{
				VBARuntimeException.ThrowException(-1);
			}
			return 0;
		}

		public static Variant GetObject(Variant PathName, Variant Class, RuntimeModuleBase module, VBAObjectManager objMng)
		{
			// A missing or empty path becomes null, so the library call is given only a class name
			// to work with.
			string p = PathName.IsMissingType() ? "" : PathName.ToString();
			if( "".Equals(p) ){
				p = null;
			}
			// Class gets the same first-dot TypeLibAlias rewrite as CreateObject applies to its
			// ProgID.
			string c = Class.IsMissingType() ? null : Class.ToString();
			if( c != null ){
				int pos = c.IndexOf('.');
				if( 0 <= pos ){
					Dictionary<string,string> dic = module.GetEnvironment().TypeLibAlias;
					string key = c.Substring(0, pos);
					if( dic.ContainsKey(key) ){
						c = dic[key] + c.Substring(pos);
					}
				}
			}
			try{
				Object retObj = Microsoft.VisualBasic.Interaction.GetObject(p, c);

				// Wrapping and registration follow CreateObject's steps, but every failure in this
				// try becomes -1.
				IVBAComObject vbaObj = VBAInteropUtil.CreateIVBAComObjectFunction.Invoke(retObj);
				if( vbaObj != null ){
					retObj = vbaObj;
				}

				if( objMng != null ){
					objMng.Add(vbaObj);
				}

				return Variant.CreateObject(retObj);
			}catch{
				VBARuntimeException.ThrowException(-1);
			}
			return Variant.CreateNull();
		}

		/// <summary>
		/// Expression is converted with ToBoolean(true); only the selected part is returned,
		/// through CloneVariant.
		/// </summary>
		public static Variant IIf(Variant Expression, Variant TruePart, Variant FalsePart)
		{
			if( Expression.ToBoolean(true) ){
				return Variant.CloneVariant(TruePart);
			}
			return Variant.CloneVariant(FalsePart);
		}

		public static string InputBox(
			Variant Prompt,
			Variant Title,
			Variant Default,
			Variant XPos,
			Variant YPos,
			Variant HelpFile,
			Variant Context
			)
		{
			string prompt = Prompt.ToString();
			string title = Title.IsMissingType() ? "" : Title.ToString();
			string defStr = Default.IsMissingType() ? "" : Default.ToString();
			// -1 marks a coordinate that was not given. If either coordinate is missing, both are
			// passed as -1, so the dialog is never placed by a single coordinate.
			int xPos = XPos.IsMissingType() ? -1 : XPos.ToInteger();
			int yPos = YPos.IsMissingType() ? -1 : YPos.ToInteger();
			bool isCenter = (xPos == -1 || yPos == -1);

			// VBA positions are in twips and the library dialog takes pixels, so the result
			// depends on screen DPI. Example: at 96 DPI, 1440 twips becomes 96 pixels.
			int xPosP = isCenter ? -1 : (int)Microsoft.VisualBasic.Compatibility.VB6.Support.TwipsToPixelsX((double)xPos);
			int yPosP = isCenter ? -1 : (int)Microsoft.VisualBasic.Compatibility.VB6.Support.TwipsToPixelsY((double)yPos);

			string ret = Microsoft.VisualBasic.Interaction.InputBox(prompt, title, defStr, xPosP, yPosP);
			// The same reset follows MsgBox; it runs whichever button closed the dialog.
			RuntimeVBAEnvironment.ClearAndDelayEscapeKeyState(true);
			return ret;
		}

		/// <summary>
		/// style is cast straight to MsgBoxStyle, so the VBA bit values for buttons and icons pass
		/// through unchanged. The pressed button comes back as the library's MsgBoxResult number.
		/// </summary>
		public static int MsgBox(
			Variant prompt,
			int style,
			Variant title,
			Variant helpFile,
			Variant context
		)
		{
			if( RuntimeVBAEnvironment.IsCompileTestMode() ){
				// CompileTestModeでは一切使用できず、エラーとなる
				throw VBARuntimeException.CreateException(51);
			}

			string text = prompt.ToString();
			Microsoft.VisualBasic.MsgBoxStyle msgBoxStyle = (Microsoft.VisualBasic.MsgBoxStyle)style;
			string caption = title.IsMissingType() ? "" : title.ToString();

			Microsoft.VisualBasic.MsgBoxResult ret = Microsoft.VisualBasic.Interaction.MsgBox(text, msgBoxStyle, caption);
			RuntimeVBAEnvironment.ClearAndDelayEscapeKeyState(true);	// ここは何押そうと閉じた後はクリアさせる
			return (int)ret;
		}

		/// <summary>
		/// All four arguments are converted with ToLong and widened to long. An ArgumentException
		/// from the library for invalid ranges, such as Stop not above Start or Interval below 1,
		/// becomes error 5.
		/// </summary>
		public static Variant Partition(
			Variant Number,
			Variant Start,
			Variant Stop,
			Variant Interval
		)
		{
			try{
				return Variant.CreateString(
				         Microsoft.VisualBasic.Interaction.Partition(
				           (long)(Number.ToLong()),(long)(Start.ToLong()),(long)(Stop.ToLong()),(long)(Interval.ToLong())));
			}catch(ArgumentException){
				VBARuntimeException.ThrowException(5);
			}
			return Variant.CreateNull();
		}

		/// <summary>
		/// WindowStyle is narrowed to short before the cast to AppWinStyle; the started process ID
		/// is returned as a double.
		/// </summary>
		public static double Shell(Variant PathName, int WindowStyle)
		{
			try{
				return Microsoft.VisualBasic.Interaction.Shell(PathName.ToString(), (Microsoft.VisualBasic.AppWinStyle)((short)WindowStyle));
			}catch(System.IO.FileNotFoundException){
				VBARuntimeException.ThrowException(53);
			}catch(ArgumentException){
				// Microsoft.VisualBasic.Interaction.Shellの挙動
				VBARuntimeException.ThrowException(5);
			}catch{
				VBARuntimeException.ThrowException(-1);
			}
			return 0;
		}

		/// <summary>
		/// Arguments arrive as one flat array of condition and value pairs, and the value after the
		/// first condition that converts to True is returned. Example: (False, "a", True, "b")
		/// returns "b"; an empty list or no true condition gives Null.
		/// </summary>
		public static Variant Switch(Variant VarExpr)
		{
			VarExpr.ChangeValue();
			if( VarExpr.IsArrayType() ){
				VariantArray arg = VarExpr.GetArray();
				if( arg.Length < 1 ){
					return Variant.CreateNull();
				}

				// 要素数が奇数の場合、FunctionCallFail
				if( arg.Length % 2 != 0 ){
					VBARuntimeException.ThrowException(5);
				}

				// Stepping by two visits only the conditions; the even length checked above keeps
				// i + 1 inside the array.
				for(int i=0; i < arg.Length; i=i+2){
					if( arg.GetElement(i).ToBoolean(true) == true ){
						if( (i + 1) < arg.Length ){
							return arg.GetElement(i+1);
						}else{
							return Variant.CreateNull();
						}
					}
				}
				return Variant.CreateNull();
			}
			return Variant.CreateNull();
		}


		//-----------------------------------------------------
		//
		// AppActivate
		//
		//-----------------------------------------------------
		public static void AppActivate(Variant Title, Variant Wait)
		{
			// When Wait is True, messages are pumped until some window is active before the target
			// is activated; this loop has no timeout.
			if( !Wait.IsMissingType() && Wait.ToBoolean() ){
				while( Information.GetActiveWindow() == 0 ){
					System.Windows.Forms.Application.DoEvents();
				}
			}

			try{
				// A numeric Title is treated as a process ID; any other value is treated as a
				// window title.
				if( Title.IsNumericType(true) ){
					Microsoft.VisualBasic.Interaction.AppActivate(Title.ToLong());
				}else{
					string s = Title.ToString();
					// One specific title, compared case-insensitively, is swapped for a fixed
					// different title before activation.
					if( s != null && s.Equals("Microsoft Excel", StringComparison.OrdinalIgnoreCase) ){
						s = "JUST Calc";
					}
					Microsoft.VisualBasic.Interaction.AppActivate(s);
				}
			}catch(ArgumentException){
				// ArgumentException from the library, such as for a title or ID with no match,
				// becomes error 5.
				VBARuntimeException.ThrowException(5);
			}catch{
				VBARuntimeException.ThrowException(-1);
			}

		}

		//-----------------------------------------------------
		//
		// Beep
		//
		//-----------------------------------------------------
		public static void Beep()
		{
			Microsoft.VisualBasic.Interaction.Beep();
		}


		//-----------------------------------------------------
		//
		// GetAllSettings
		//
		//-----------------------------------------------------
		public static Variant GetAllSettings(string AppName, string Section)
		{
			// The library returns a two-column string array of keys and values, or null; a null
			// result falls through to Empty.
			try{
				Object retObj = Microsoft.VisualBasic.Interaction.GetAllSettings(AppName, Section);
				if( retObj != null ){
					if( retObj is System.Array ){
						Array objArray = (Array)retObj;
						// Each row holds two strings, so the row count is half the element count.
						// Example: 3 settings give 6 elements, so a 3 x 2 Variant array is built.
						int iMax = objArray.Length / 2;
						Variant[,] retArray = new Variant[iMax, 2];
						for(int i=0; i < iMax; i++ ){
							for(int j=0; j < 2; j++ ){
								int[] indexArray = new int[]{ i, j };
								// The source array is two-dimensional, so elements are read by
								// explicit (row, column) index.
								retArray[i, j] = Variant.CreateString((string)(objArray.GetValue(indexArray)));
							}
						}
						return Variant.CreateArray(VariantArray.CreateFromSystemArray(retArray, VariantTypeCode.String, 0));
					}
					return Variant.FromObject(retObj);
				}
			}catch{
				VBARuntimeException.ThrowException(-1);
			}

			return Variant.CreateEmpty();
		}

		//-----------------------------------------------------
		//
		// GetSetting
		//
		//-----------------------------------------------------
		public static string GetSetting(string AppName, string Section, string Key, Variant Default)
		{
			// A missing Default becomes an empty string, which is what comes back when the key
			// does not exist.
			string def = Default.IsMissingType() ? "" : Default.ToString();
			try{
				return Microsoft.VisualBasic.Interaction.GetSetting(AppName, Section, Key, def);
			}catch{
				VBARuntimeException.ThrowException(-1);
			}
			return null;
		}

		//-----------------------------------------------------
		//
		// SaveSetting
		//
		//-----------------------------------------------------
		public static void SaveSetting(string AppName, string Section, string Key, string Setting)
		{
			try{
				// ArgumentException from the library becomes error 5; any other failure becomes
				// -1.
				Microsoft.VisualBasic.Interaction.SaveSetting(AppName, Section, Key, Setting);
			}catch(ArgumentException){
				VBARuntimeException.ThrowException(5);
			}catch{
				VBARuntimeException.ThrowException(-1);
			}
		}

		//-----------------------------------------------------
		//
		// DeleteSetting
		//
		//-----------------------------------------------------
		public static void DeleteSetting(string AppName, string Section, string Key)
		{
			try{
				// Uses the same error mapping as SaveSetting.
				Microsoft.VisualBasic.Interaction.DeleteSetting(AppName, Section, Key);
			}catch(ArgumentException){
				VBARuntimeException.ThrowException(5);
			}catch{
				VBARuntimeException.ThrowException(-1);
			}
		}

		//-----------------------------------------------------
		//
		// LoadPicture
		//
		//-----------------------------------------------------
		public static Variant LoadPicture(string filename, int widthDesired, int heightDesired, int flags)
		{
			Object retObj=null;
			// Width, height and flags go to the native call unchanged. A failing HRESULT discards
			// the out object; one specific code maps to 53 and all others map to 481.
			int hr = OleLoadPictureFileEx(filename, widthDesired, heightDesired, flags, out retObj);
			if( hr != 0 ){
				retObj = null;
				if( unchecked((int)0x800A0035) == hr ){
					VBARuntimeException.ThrowException(53);
				}else{
					VBARuntimeException.ThrowException(481);
				}
			}
			return Variant.CreateObject(retObj);
		}

		//-----------------------------------------------------
		//
		// SavePicture
		//
		//-----------------------------------------------------
		public static void SavePicture(Variant Picture, string filename)
		{
			// A Null Variant is rejected before unwrapping; a Variant whose underlying COM object
			// is null gets the same error further down.
			if( Picture.IsNullType() ){
				VBARuntimeException.ThrowException(VBARtError.ObjectRequired);
			}

			Object picObj = VBAInteropUtil.GetComObject(Picture.ToObject());
			if( picObj != null ){
				try{
					int hr = OleSavePictureFile(picObj, filename);
					if( hr != 0 ){
						// Two specific HRESULTs map to 75 and 380; any other nonzero code becomes
						// -1.
						if( unchecked((int)0x800A004B) == hr ){
							VBARuntimeException.ThrowException(75);
						}
						if( unchecked((int)0x800A017C) == hr ){
							VBARuntimeException.ThrowException(380);
						}
						VBARuntimeException.ThrowException(-1);
					}
				}catch( VBARuntimeException){
					throw;
				}catch{
					VBARuntimeException.ThrowException(-1);
				}
			}else{
				VBARuntimeException.ThrowException(VBARtError.ObjectRequired);
			}
		}

		//-----------------------------------------------------
		//
		// SendKeys
		//
		//-----------------------------------------------------
		/// <summary>SendKeysを送信する</summary>
		/// <param name="String">文字列</param>
		/// <param name="Wait">待機する場合はtrue、それ以外はfalse</param>
		public static void SendKeys(string String, Variant Wait)
		{
			// Wait counts only when it is given and true; the native call reports a bad key string
			// through its return value, not through an exception.
			bool isSucceed = DoSendKeys(String, !Wait.IsMissingType() && Wait.ToBoolean());
			if( !isSucceed ){
				// SendKeysNameがキーワードでない場合
				VBARuntimeException.ThrowException(5);
			}
		}
	}
}
