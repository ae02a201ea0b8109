using System;

using VBARuntime.Runtime;
using VBARuntime.Util;

namespace VBARuntime.Model {
	/// <summary>
	/// TemporaryVariantオブジェクト
	/// Variantオブジェクト
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>一時的な変数に使うVariantを生成する</para>
	/// </remarks>
	public struct TemporaryVariant : IDisposable { // 参照カウンタを減らす以外の初期化を行う命令がない以外の特徴はVariantと同じ

		private Variant var;
		private IVBAComObject comObject;

		/// <summary>
		/// TemporaryVariantの生成
		/// </summary>
		/// <param name="var">Variant</param>
		/// <returns>生成したTemporaryVariant</returns>
		public static TemporaryVariant Create(Variant var) {
			// Every field of a struct must be assigned before a method can be called on it, so var
			// and comObject are set before SetVariant runs.
			TemporaryVariant result;
			result.var = var;
			result.comObject = null;
			// SetVariant first calls Dispose, which releases nothing here because comObject is
			// still null, and then takes one Add on any COM object the Variant holds.
			result.SetVariant(var);
			return result;
		}

		/// <summary>
		/// 空のTemporaryVariantの生成
		/// </summary>
		/// <returns>空のTemporaryVariant</returns>
		public static TemporaryVariant CreateEmpty() {
			TemporaryVariant result;
			result.var = Variant.CreateEmpty();
			result.comObject = null;
			return result;
		}

		/// <summary>
		/// オブジェクト変数(NULL・Nothing)用TemporaryVariantの生成
		/// </summary>
		/// <returns>オブジェクト変数用のTemporaryVariant</returns>
		public static TemporaryVariant CreateNothing() {
			TemporaryVariant result;
			result.var = Variant.CreateObject(null);
			result.comObject = null;
			return result;
		}
		
		
		/// <summary>
		/// TemporaryVariant内のCOMオブジェクトを戻す
		/// </summary>
		/// <returns>COMオブジェクト</returns>
		public IVBAComObject GetComObject() {
			return comObject;
		}


		/// <summary>
		/// TemporaryVariant内のVariantを戻す
		/// </summary>
		/// <returns>Variant</returns>
		public Variant GetVariant() {
			return var;
		}


		/// <summary>
		/// TemporaryVariantにVariantを設定する
		/// </summary>
		/// <param name="var">Variant</param>
		public void SetVariant(Variant var) {
			// The previous COM object is released before the new one is held, so each instance
			// owns at most one Add at a time.
			Dispose();
			this.var = var;
			comObject = null;
			// Only a held object that implements IVBAComObject is counted; any other object is
			// kept in var without a reference count.
			if (this.var.GetObject() != null) {
				comObject = this.var.GetObject() as IVBAComObject;
			}
			if (comObject != null) {
				comObject.Add();
			}
			return;
		}


		/// <summary>
		/// TemporaryVariant破棄
		/// </summary>
		public void Dispose() {
			// After Dispose, comObject is cleared, so a second Dispose does not call Release again.
			if (comObject != null) {
				comObject.Release();
				comObject = null;
			}
			// The value resets to an object Nothing rather than Empty.
			var = Variant.CreateObject(null);
		}

	}
}
