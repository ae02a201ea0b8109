/*
 * Turns failures raised while macros run into VBA-style runtime errors that carry a numeric error
 * code, a Japanese description and an ErrObject snapshot with the source module and line.
 * Generated code sends caught exceptions to EnsureException, which works out an error number from
 * VBA, overflow, COM or other exceptions and logs the ones that are not VBA errors. It then either
 * records the error in the module's ErrObject according to the On Error policy or rethrows through
 * ThrowExceptionInner. ThrowExceptionInner hands the exception to the module's ErrObject,
 * refreshes the debug flag, shows at most one dialog per chain of copied exceptions and throws. A
 * nested component installs a thread-local CBT hook around MessageBox.Show so that the buttons can
 * be relabelled, and the instance CreateMessage builds the dialog text.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using VBARuntime.Util;
using VBARuntime.Model;

namespace VBARuntime.Runtime
{
    /// <summary>
    /// VBAの実行エラーに対応するSystem.Exception。VBのコードから生成される処理はこの例外でスローされる必要がある
    /// </summary>
    public class VBARuntimeException : ApplicationException
    {
        //  -2 コンパイル時のエラー
        //  -1 E_FAIL (COM 例外)
        //   0 エラーがないことを表す

        ///<summary>エラーがないことを表す。</summary>
        public const int ErrNumber_NoError = 0;

        ///<summary>E_FAIL (COM 例外)</summary>
        public const int ErrNum_E_FAIL = -1;

        ///<summary>コンパイル時のエラー。エラーログが出力されずにそのままスローされる。</summary>
        public const int ErrNum_CompileError = -2;

        //  3 Return に対応する GoSub がありません。
        /// <summary>Return に対応する GoSub がありません。</summary>
        public const int ErrNumber3 = 3;

        //  5 プロシージャの引数、または呼び出し方法が正しくありません。
        /// <summary>プロシージャの引数、または呼び出し方法が正しくありません。</summary>
        public const int ErrNumber5 = 5;

        //  6 オーバーフローしました。
        /// <summary>オーバーフローしました。</summary>
        public const int ErrNumber6 = 6;

        //  7 メモリが不足しています。
        /// <summary>メモリが不足しています。</summary>
        public const int ErrNumber7 = 7;

        //  9 インデックスが有効範囲内にありません。
        /// <summary>インデックスが有効範囲内にありません。</summary>
        public const int ErrNumber9 = 9;

        // 10 この配列は固定されています。
        /// <summary>この配列は固定されています。</summary>
        public const int ErrNumber10 = 10;

        // 11 0 で除算しました。
        /// <summary>0 で除算しました。</summary>
        public const int ErrNumber11 = 11;

        // 13 型が一致しません。
        /// <summary>型が一致しません。</summary>
        public const int ErrNumber13 = 13;

        // 14 文字列の領域が不足しています。
        /// <summary>文字列の領域が不足しています。</summary>
        public const int ErrNumber14 = 14;

        // 16 式が複雑すぎます。
        /// <summary>式が複雑すぎます。</summary>
        public const int ErrNumber16 = 16;

        // 17 操作を実行できません。
        /// <summary>操作を実行できません。</summary>
        public const int ErrNumber17 = 17;

        // 18 ユーザーによる中断が発生しました。
        /// <summary>ユーザーによる中断が発生しました。</summary>
        public const int ErrNumber18 = 18;

        // 20 エラーが発生していない時に Resume を実行できません。
        /// <summary>エラーが発生していない時に Resume を実行できません。</summary>
        public const int ErrNumber20 = 20;

        // 28 スタック領域が不足しています。
        /// <summary>スタック領域が不足しています。</summary>
        public const int ErrNumber28 = 28;

        // 35 指定されたプロシージャが存在しません。
        /// <summary>指定されたプロシージャが存在しません。</summary>
        public const int ErrNumber35 = 35;

        // 47 実行中アプリケーションの数が多すぎます。
        /// <summary>実行中アプリケーションの数が多すぎます。</summary>
        public const int ErrNumber47 = 47;

        // 48 DLL の読み込み中にエラーが発生しました。
        /// <summary>DLL の読み込み中にエラーが発生しました。</summary>
        public const int ErrNumber48 = 48;

        // 49 DLL の呼び出し方法が正しくありません。
        /// <summary>DLL の呼び出し方法が正しくありません。</summary>
        public const int ErrNumber49 = 49;

        // 51 マクロ実行中に内部エラーが発生しました。
        /// <summary>マクロ実行中に内部エラーが発生しました。</summary>
        public const int ErrNumber51 = 51;

        // 52 ファイル名または番号が正しくありません。
        /// <summary>ファイル名または番号が正しくありません。</summary>
        public const int ErrNumber52 = 52;

        // 53 ファイルが見つかりません。
        /// <summary>ファイルが見つかりません。</summary>
        public const int ErrNumber53 = 53;

        // 54 ファイルのモードが正しくありません。
        /// <summary>ファイルのモードが正しくありません。</summary>
        public const int ErrNumber54 = 54;

        // 55 ファイルは既に開かれています。
        /// <summary>ファイルは既に開かれています。</summary>
        public const int ErrNumber55 = 55;

        // 57 デバイスの入出力エラーが発生しました。
        /// <summary>デバイスの入出力エラーが発生しました。</summary>
        public const int ErrNumber57 = 57;

        // 58 同名のファイルが存在しています。
        /// <summary>同名のファイルが存在しています。</summary>
        public const int ErrNumber58 = 58;

        // 59 レコードの長さが一致しません。
        /// <summary>レコードの長さが一致しません。</summary>
        public const int ErrNumber59 = 59;

        // 61 ディスクの空き容量が不足しています。
        /// <summary>ディスクの空き容量が不足しています。</summary>
        public const int ErrNumber61 = 61;

        // 62 ファイルにこれ以上データがありません。
        /// <summary>ファイルにこれ以上データがありません。</summary>
        public const int ErrNumber62 = 62;

        // 63 レコード番号が正しくありません。
        /// <summary>レコード番号が正しくありません。</summary>
        public const int ErrNumber63 = 63;

        // 67 ファイルが多すぎます。
        /// <summary>ファイルが多すぎます。</summary>
        public const int ErrNumber67 = 67;

        // 68 デバイスが準備されていません。
        /// <summary>デバイスが準備されていません。</summary>
        public const int ErrNumber68 = 68;

        // 70 書き込みできません。
        /// <summary>書き込みできません。</summary>
        public const int ErrNumber70 = 70;

        // 71 ディスクが準備されていません。
        /// <summary>ディスクが準備されていません。</summary>
        public const int ErrNumber71 = 71;

        // 74 ディスク名が変更できません。
        /// <summary>ディスク名が変更できません。</summary>
        public const int ErrNumber74 = 74;

        // 75 指定されたパスが無効です。
        /// <summary>指定されたパスが無効です。</summary>
        public const int ErrNumber75 = 75;

        // 76 指定されたパスが見つかりません。
        /// <summary>指定されたパスが見つかりません。</summary>
        public const int ErrNumber76 = 76;

        // 91 オブジェクト変数が設定されていません。
        /// <summary>オブジェクト変数が設定されていません。</summary>
        public const int ErrNumber91 = 91;

        // 92 For ループの変数が初期化されていません。
        /// <summary>For ループの変数が初期化されていません。</summary>
        public const int ErrNumber92 = 92;

        // 93 パターン文字列が正しくありません。
        /// <summary>パターン文字列が正しくありません。</summary>
        public const int ErrNumber93 = 93;

        // 94 Null の使い方が正しくありません。
        /// <summary>Null の使い方が正しくありません。</summary>
        public const int ErrNumber94 = 94;

        // 95 オブジェクトのメソッド、プロパティ呼び出しにおいてエラーが発生しました。
        /// <summary>オブジェクトのメソッド、プロパティ呼び出しにおいてエラーが発生しました。</summary>
        public const int ErrNumber95 = 95;

        // 96 オブジェクトによってサポートされているイベント受信の最大数を超えました。
        /// <summary>オブジェクトによってサポートされているイベント受信の最大数を超えました。</summary>
        public const int ErrNumber96 = 96;

        // 97 このオブジェクトに関するフレンド関数は呼び出せません。
        /// <summary>このオブジェクトに関するフレンド関数は呼び出せません。</summary>
        public const int ErrNumber97 = 97;

        // 98 引数または戻り値に、Private なオブジェクトを指定することはできません。
        /// <summary>引数または戻り値に、Private なオブジェクトを指定することはできません。</summary>
        public const int ErrNumber98 = 98;

        // 298 システムリソースまたは DLL の読み込みに失敗しました。
        /// <summary>システムリソースまたは DLL の読み込みに失敗しました。</summary>
        public const int ErrNumber298 = 298;

        // 320 キャラクタデバイスは使えません。
        /// <summary>キャラクタデバイスは使えません。</summary>
        public const int ErrNumber320 = 320;

        // 321 ファイル形式が不正です。
        /// <summary>ファイル形式が不正です。</summary>
        public const int ErrNumber321 = 321;

        // 322 一時ファイルを作成できません。
        /// <summary>一時ファイルを作成できません。</summary>
        public const int ErrNumber322 = 322;

        // 323 モジュールの形式が不正なため、読み込みに失敗しました。
        /// <summary>モジュールの形式が不正なため、読み込みに失敗しました。</summary>
        public const int ErrNumber323 = 323;

        // 325 リソースファイルの形式が正しくありません。
        /// <summary>リソースファイルの形式が正しくありません。</summary>
        public const int ErrNumber325 = 325;

        // 327 データ値が見つかりません。
        /// <summary>データ値が見つかりません。</summary>
        public const int ErrNumber327 = 327;

        // 328 不正なパラメータのため、配列に書き込めません。
        /// <summary>不正なパラメータのため、配列に書き込めません。</summary>
        public const int ErrNumber328 = 328;

        // 335 レジストリにアクセスできません。
        /// <summary>レジストリにアクセスできません。</summary>
        public const int ErrNumber335 = 335;

        // 336 コンポーネントが正しく登録されていません。
        /// <summary>コンポーネントが正しく登録されていません。</summary>
        public const int ErrNumber336 = 336;

        // 337 コンポーネントが見つかりません。
        /// <summary>コンポーネントが見つかりません。</summary>
        public const int ErrNumber337 = 337;

        // 338 コンポーネントが正常に実行されませんでした。
        /// <summary>コンポーネントが正常に実行されませんでした。</summary>
        public const int ErrNumber338 = 338;

        // 360 このオブジェクトは既にロードされています。
        /// <summary>このオブジェクトは既にロードされています。</summary>
        public const int ErrNumber360 = 360;

        // 361 このオブジェクトをロード、アンロードすることはできません。
        /// <summary>このオブジェクトをロード、アンロードすることはできません。</summary>
        public const int ErrNumber361 = 361;

        // 363 指定されたコントロールが見つかりません。
        /// <summary>指定されたコントロールが見つかりません。</summary>
        public const int ErrNumber363 = 363;

        // 364 既にアンロードされています。
        /// <summary>既にアンロードされています。</summary>
        public const int ErrNumber364 = 364;

        // 365 現在はアンロードできません。
        /// <summary>現在はアンロードできません。</summary>
        public const int ErrNumber365 = 365;

        // 368 ファイルが古い形式で作成されています。このプログラムには、新しい形式のファイルが必要です。
        /// <summary>ファイルが古い形式で作成されています。このプログラムには、新しい形式のファイルが必要です。</summary>
        public const int ErrNumber368 = 368;

        // 371 指定されたオブジェクトを Show メソッドの OwnerForm に使用することはできません。
        /// <summary>指定されたオブジェクトを Show メソッドの OwnerForm に使用することはできません。</summary>
        public const int ErrNumber371 = 371;

        // 380 プロパティの値が正しくありません。
        /// <summary>プロパティの値が正しくありません。</summary>
        public const int ErrNumber380 = 380;

        // 381 プロパティの配列インデックスが正しくありません。
        /// <summary>プロパティの配列インデックスが正しくありません。</summary>
        public const int ErrNumber381 = 381;

        // 382 実行時には値を設定できません。
        /// <summary>実行時には値を設定できません。</summary>
        public const int ErrNumber382 = 382;

        // 383 値の取得のみ可能なプロパティのため、設定できません。
        /// <summary>値の取得のみ可能なプロパティのため、設定できません。</summary>
        public const int ErrNumber383 = 383;

        // 385 プロパティの配列インデックスが必要です。
        /// <summary>プロパティの配列インデックスが必要です。</summary>
        public const int ErrNumber385 = 385;

        // 387 値を設定できません。
        /// <summary>値を設定できません。</summary>
        public const int ErrNumber387 = 387;

        // 393 実行時には値を取得できません。
        /// <summary>実行時には値を取得できません。</summary>
        public const int ErrNumber393 = 393;

        // 394 値の設定のみ可能なプロパティのため、取得できません。
        /// <summary>値の設定のみ可能なプロパティのため、取得できません。</summary>
        public const int ErrNumber394 = 394;

        // 400 既にフォームは表示されているため、モーダルにできません。
        /// <summary>既にフォームは表示されているため、モーダルにできません。</summary>
        public const int ErrNumber400 = 400;

        // 402 一番前面のモーダルフォームを先に閉じてください。
        /// <summary>一番前面のモーダルフォームを先に閉じてください。</summary>
        public const int ErrNumber402 = 402;

        // 419 オブジェクトを利用できません。
        /// <summary>オブジェクトを利用できません。</summary>
        public const int ErrNumber419 = 419;

        // 422 プロパティが見つかりません。
        /// <summary>プロパティが見つかりません。</summary>
        public const int ErrNumber422 = 422;

        // 423 プロパティまたはメソッドが見つかりません。
        /// <summary>プロパティまたはメソッドが見つかりません。</summary>
        public const int ErrNumber423 = 423;

        // 424 オブジェクトが必要です。
        /// <summary>オブジェクトが必要です。</summary>
        public const int ErrNumber424 = 424;

        // 425 オブジェクトの使い方が正しくありません。
        /// <summary>オブジェクトの使い方が正しくありません。</summary>
        public const int ErrNumber425 = 425;

        // 429 ActiveX コンポーネントがオブジェクトを作成できません。
        /// <summary>ActiveX コンポーネントがオブジェクトを作成できません。</summary>
        public const int ErrNumber429 = 429;

        // 430 クラスが、オートメーションまたはインターフェースをサポートしていません。
        /// <summary>クラスが、オートメーションまたはインターフェースをサポートしていません。</summary>
        public const int ErrNumber430 = 430;

        // 432 オートメーション処理において、ファイル名またはクラス名を見つけられませんでした。
        /// <summary>オートメーション処理において、ファイル名またはクラス名を見つけられませんでした。</summary>
        public const int ErrNumber432 = 432;

        // 438 オブジェクトは、このプロパティまたはメソッドをサポートしていません。
        /// <summary>オブジェクトは、このプロパティまたはメソッドをサポートしていません。</summary>
        public const int ErrNumber438 = 438;

        // 440 オートメーションエラーが発生しました。
        /// <summary>オートメーションエラーが発生しました。</summary>
        public const int ErrNumber440 = 440;

        // 442 リモートプロセス用のタイプライブラリまたはオブジェクトライブラリが見つかりません。参照設定を解除してください。
        /// <summary>リモートプロセス用のタイプライブラリまたはオブジェクトライブラリが見つかりません。参照設定を解除してください。</summary>
        public const int ErrNumber442 = 442;

        // 443 オートメーションオブジェクトに既定値がありません。
        /// <summary>オートメーションオブジェクトに既定値がありません。</summary>
        public const int ErrNumber443 = 443;

        // 445 オブジェクトはこの操作をサポートしていません。
        /// <summary>オブジェクトはこの操作をサポートしていません。</summary>
        public const int ErrNumber445 = 445;

        // 446 オブジェクトは名前付き引数をサポートしていません。
        /// <summary>オブジェクトは名前付き引数をサポートしていません。</summary>
        public const int ErrNumber446 = 446;

        // 447 オブジェクトは現在の地域情報の設定をサポートしていません。
        /// <summary>オブジェクトは現在の地域情報の設定をサポートしていません。</summary>
        public const int ErrNumber447 = 447;

        // 448 名前付き引数が見つかりません。
        /// <summary>名前付き引数が見つかりません。</summary>
        public const int ErrNumber448 = 448;

        // 449 引数を省略できません。
        /// <summary>引数を省略できません。</summary>
        public const int ErrNumber449 = 449;

        // 450 引数の数が一致しません。
        /// <summary>引数の数が一致しません。</summary>
        public const int ErrNumber450 = 450;

        // 451 Property Let プロシージャが未定義で、Property Get プロシージャからオブジェクトが返されないため、プロパティへの代入に失敗しました。
        /// <summary>Property Let プロシージャが未定義で、Property Get プロシージャからオブジェクトが返されないため、プロパティへの代入に失敗しました。</summary>
        public const int ErrNumber451 = 451;

        // 452 序数が正しくありません。
        /// <summary>序数が正しくありません。</summary>
        public const int ErrNumber452 = 452;

        // 453 エントリ {0} が DLL ファイル {1} 内に見つかりません。
        /// <summary>エントリ {0} が DLL ファイル {1} 内に見つかりません。</summary>
        public const int ErrNumber453 = 453;

        // 454 コードリソースが見つかりません。
        /// <summary>コードリソースが見つかりません。</summary>
        public const int ErrNumber454 = 454;

        // 455 コードリソースのロックに失敗しました。
        /// <summary>コードリソースのロックに失敗しました。</summary>
        public const int ErrNumber455 = 455;

        // 457 このキーは既に割り当てられています。
        /// <summary>このキーは既に割り当てられています。</summary>
        public const int ErrNumber457 = 457;

        // 458 サポートされていないデータ型がオートメーション変数で使用されています。
        /// <summary>サポートされていないデータ型がオートメーション変数で使用されています。</summary>
        public const int ErrNumber458 = 458;

        // 459 オブジェクトがこのイベントセットをサポートしていません。
        /// <summary>オブジェクトがこのイベントセットをサポートしていません。</summary>
        public const int ErrNumber459 = 459;

        // 460 クリップボードのデータ形式が正しくありません。
        /// <summary>クリップボードのデータ形式が正しくありません。</summary>
        public const int ErrNumber460 = 460;

        // 461 メソッドまたはメンバーが見つかりません。
        /// <summary>メソッドまたはメンバーが見つかりません。</summary>
        public const int ErrNumber461 = 461;

        // 462 リモートサーバーが準備されていません。
        /// <summary>リモートサーバーが準備されていません。</summary>
        public const int ErrNumber462 = 462;

        // 463 システムにクラスが登録されていません。
        /// <summary>システムにクラスが登録されていません。</summary>
        public const int ErrNumber463 = 463;

        // 480 AutoRedraw の画像を作成できません。
        /// <summary>AutoRedraw の画像を作成できません。</summary>
        public const int ErrNumber480 = 480;

        // 481 ピクチャが正しくありません。
        /// <summary>ピクチャが正しくありません。</summary>
        public const int ErrNumber481 = 481;

        // 482 プリンターでエラーが発生しました。
        /// <summary>プリンターでエラーが発生しました。</summary>
        public const int ErrNumber482 = 482;

        // 483 プリンタードライバーは、指定されたプロパティをサポートしていません。
        /// <summary>プリンタードライバーは、指定されたプロパティをサポートしていません。</summary>
        public const int ErrNumber483 = 483;

        // 484 プリンタ情報の取得に失敗しました。プリンタの設定を確認してください。
        /// <summary>プリンタ情報の取得に失敗しました。プリンタの設定を確認してください。</summary>
        public const int ErrNumber484 = 484;

        // 485 ピクチャの形式が正しくありません。
        /// <summary>ピクチャの形式が正しくありません。</summary>
        public const int ErrNumber485 = 485;

        // 486 このプリンターではフォームを印刷できません。
        /// <summary>このプリンターではフォームを印刷できません。</summary>
        public const int ErrNumber486 = 486;

        // 520 クリップボードを空にできません。
        /// <summary>クリップボードを空にできません。</summary>
        public const int ErrNumber520 = 520;

        // 521 クリップボードを開けません。
        /// <summary>クリップボードを開けません。</summary>
        public const int ErrNumber521 = 521;

        // 735 一時ファイルへの保存に失敗しました。
        /// <summary>一時ファイルへの保存に失敗しました。</summary>
        public const int ErrNumber735 = 735;

        // 744 検索文字列が見つかりません。
        /// <summary>検索文字列が見つかりません。</summary>
        public const int ErrNumber744 = 744;

        // 746 置換後の文字列が長すぎます。
        /// <summary>置換後の文字列が長すぎます。</summary>
        public const int ErrNumber746 = 746;

        //1000 {0} クラスに {1} プロパティはありません。
        /// <summary>{0} クラスに {1} プロパティはありません。</summary>
        public const int ErrNumber1000 = 1000;

        //1001 {0} クラスに {1} メソッドはありません。
        /// <summary>{0} クラスに {1} メソッドはありません。</summary>
        public const int ErrNumber1001 = 1001;

        //1002 引数 {0} が省略されています。
        /// <summary>引数 {0} が省略されています。</summary>
        public const int ErrNumber1002 = 1002;

        //1003 引数の数が一致しません。
        /// <summary>引数の数が一致しません。</summary>
        public const int ErrNumber1003 = 1003;

        //1004 {0} クラスの {1} メソッドが失敗しました。
        /// <summary>{0} クラスの {1} メソッドが失敗しました。</summary>
        public const int ErrNumber1004 = 1004;

        //1005 {0} クラスの {1} プロパティを設定できません。
        /// <summary>{0} クラスの {1} プロパティを設定できません。</summary>
        public const int ErrNumber1005 = 1005;

        //1006 {0} クラスの {1} プロパティを取得できません。
        /// <summary>{0} クラスの {1} プロパティを取得できません。</summary>
        public const int ErrNumber1006 = 1006;

        // 31001	メモリが不足しています。
        /// <summary>メモリが不足しています。</summary>
        public const int ErrNumber31001 = 31001;

        // 31004	オブジェクトがありません。
        /// <summary>オブジェクトがありません。</summary>
        public const int ErrNumber31004 = 31004;

        // 31018	クラスが設定されていません。
        /// <summary>クラスが設定されていません。</summary>
        public const int ErrNumber31018 = 31018;

        // 31027	オブジェクトをアクティブにできません。
        /// <summary>オブジェクトをアクティブにできません。</summary>
        public const int ErrNumber31027 = 31027;

        // 31032	埋め込みオブジェクトが作成できません。
        /// <summary>埋め込みオブジェクトが作成できません。</summary>
        public const int ErrNumber31032 = 31032;

        // 31036	ファイルの書き込みに失敗しました。
        /// <summary>ファイルの書き込みに失敗しました。</summary>
        public const int ErrNumber31036 = 31036;

        // 31037	ファイルの読み込みに失敗しました。
        /// <summary>ファイルの読み込みに失敗しました。</summary>
        public const int ErrNumber31037 = 31037;

        /// <summary>
        /// エラー番号に対応する説明文を返します。
        /// </summary>
        /// <param name="errorNumber">エラー番号</param>
        /// <returns>エラーメッセージ文字列</returns>
        public static string CreateMessage(int errorNumber)
        {
            // Maps each defined error number to the same text as that constant's summary. Several
            // texts are shared: 7 and 31001 both read "out of memory", and 450 and 1003 both read
            // "argument count mismatch". Texts for 453 and 1000–1006 keep their {0}/{1}
            // placeholders here; SetDescriptionInfo fills them later with string.Format on the
            // exception's Message.
            switch (errorNumber)
            {
                case ErrNumber3:
                    return "Return に対応する GoSub がありません。";
                case ErrNumber5:
                    return "プロシージャの引数、または呼び出し方法が正しくありません。";
                case ErrNumber6:
                    return "オーバーフローしました。";
                case ErrNumber7:
                    return "メモリが不足しています。";
                case ErrNumber9:
                    return "インデックスが有効範囲内にありません。";
                case ErrNumber10:
                    return "この配列は固定されています。";
                case ErrNumber11:
                    return "0 で除算しました。";
                case ErrNumber13:
                    return "型が一致しません。";
                case ErrNumber14:
                    return "文字列の領域が不足しています。";
                case ErrNumber16:
                    return "式が複雑すぎます。";
                case ErrNumber17:
                    return "操作を実行できません。";
                case ErrNumber18:
                    return "ユーザーによる中断が発生しました。";
                case ErrNumber20:
                    return "エラーが発生していない時に Resume を実行できません。";
                case ErrNumber28:
                    return "スタック領域が不足しています。";
                case ErrNumber35:
                    return "指定されたプロシージャが存在しません。";
                case ErrNumber47:
                    return "実行中アプリケーションの数が多すぎます。";
                case ErrNumber48:
                    return "DLL の読み込み中にエラーが発生しました。";
                case ErrNumber49:
                    return "DLL の呼び出し方法が正しくありません。";
                case ErrNumber51:
                    return "マクロ実行中に内部エラーが発生しました。";
                case ErrNumber52:
                    return "ファイル名または番号が正しくありません。";
                case ErrNumber53:
                    return "ファイルが見つかりません。";
                case ErrNumber54:
                    return "ファイルのモードが正しくありません。";
                case ErrNumber55:
                    return "ファイルは既に開かれています。";
                case ErrNumber57:
                    return "デバイスの入出力エラーが発生しました。";
                case ErrNumber58:
                    return "同名のファイルが存在しています。";
                case ErrNumber59:
                    return "レコードの長さが一致しません。";
                case ErrNumber61:
                    return "ディスクの空き容量が不足しています。";
                case ErrNumber62:
                    return "ファイルにこれ以上データがありません。";
                case ErrNumber63:
                    return "レコード番号が正しくありません。";
                case ErrNumber67:
                    return "ファイルが多すぎます。";
                case ErrNumber68:
                    return "デバイスが準備されていません。";
                case ErrNumber70:
                    return "書き込みできません。";
                case ErrNumber71:
                    return "ディスクが準備されていません。";
                case ErrNumber74:
                    return "ディスク名が変更できません。";
                case ErrNumber75:
                    return "指定されたパスが無効です。";
                case ErrNumber76:
                    return "指定されたパスが見つかりません。";
                case ErrNumber91:
                    return "オブジェクト変数が設定されていません。";
                case ErrNumber92:
                    return "For ループの変数が初期化されていません。";
                case ErrNumber93:
                    return "パターン文字列が正しくありません。";
                case ErrNumber94:
                    return "Null の使い方が正しくありません。";
                case ErrNumber95:
                    return "オブジェクトのメソッド、プロパティ呼び出しにおいてエラーが発生しました。";
                case ErrNumber96:
                    return "オブジェクトによってサポートされているイベント受信の最大数を超えました。";
                case ErrNumber97:
                    return "このオブジェクトに関するフレンド関数は呼び出せません。";
                case ErrNumber98:
                    return "引数または戻り値に、Private なオブジェクトを指定することはできません。";
                case ErrNumber298:
                    return "システムリソースまたは DLL の読み込みに失敗しました。";
                case ErrNumber320:
                    return "キャラクタデバイスは使えません。";
                case ErrNumber321:
                    return "ファイル形式が不正です。";
                case ErrNumber322:
                    return "一時ファイルを作成できません。";
                case ErrNumber323:
                    return "モジュールの形式が不正なため、読み込みに失敗しました。";
                case ErrNumber325:
                    return "リソースファイルの形式が正しくありません。";
                case ErrNumber327:
                    return "データ値が見つかりません。";
                case ErrNumber328:
                    return "不正なパラメータのため、配列に書き込めません。";
                case ErrNumber335:
                    return "レジストリにアクセスできません。";
                case ErrNumber336:
                    return "コンポーネントが正しく登録されていません。";
                case ErrNumber337:
                    return "コンポーネントが見つかりません。";
                case ErrNumber338:
                    return "コンポーネントが正常に実行されませんでした。";
                case ErrNumber360:
                    return "このオブジェクトは既にロードされています。";
                case ErrNumber361:
                    return "このオブジェクトをロード、アンロードすることはできません。";
                case ErrNumber363:
                    return "指定されたコントロールが見つかりません。";
                case ErrNumber364:
                    return "既にアンロードされています。";
                case ErrNumber365:
                    return "現在はアンロードできません。";
                case ErrNumber368:
                    return "ファイルが古い形式で作成されています。このプログラムには、新しい形式のファイルが必要です。";
                case ErrNumber371:
                    return "指定されたオブジェクトを Show メソッドの OwnerForm に使用することはできません。";
                case ErrNumber380:
                    return "プロパティの値が正しくありません。";
                case ErrNumber381:
                    return "プロパティの配列インデックスが正しくありません。";
                case ErrNumber382:
                    return "実行時には値を設定できません。";
                case ErrNumber383:
                    return "値の取得のみ可能なプロパティのため、設定できません。";
                case ErrNumber385:
                    return "プロパティの配列インデックスが必要です。";
                case ErrNumber387:
                    return "値を設定できません。";
                case ErrNumber393:
                    return "実行時には値を取得できません。";
                case ErrNumber394:
                    return "値の設定のみ可能なプロパティのため、取得できません。";
                case ErrNumber400:
                    return "既にフォームは表示されているため、モーダルにできません。";
                case ErrNumber402:
                    return "一番前面のモーダルフォームを先に閉じてください。";
                case ErrNumber419:
                    return "オブジェクトを利用できません。";
                case ErrNumber422:
                    return "プロパティが見つかりません。";
                case ErrNumber423:
                    return "プロパティまたはメソッドが見つかりません。";
                case ErrNumber424:
                    return "オブジェクトが必要です。";
                case ErrNumber425:
                    return "オブジェクトの使い方が正しくありません。";
                case ErrNumber429:
                    return "ActiveX コンポーネントがオブジェクトを作成できません。";
                case ErrNumber430:
                    return "クラスが、オートメーションまたはインターフェースをサポートしていません。";
                case ErrNumber432:
                    return "オートメーション処理において、ファイル名またはクラス名を見つけられませんでした。";
                case ErrNumber438:
                    return "オブジェクトは、このプロパティまたはメソッドをサポートしていません。";
                case ErrNumber440:
                    return "オートメーションエラーが発生しました。";
                case ErrNumber442:
                    return "リモートプロセス用のタイプライブラリまたはオブジェクトライブラリが見つかりません。参照設定を解除してください。";
                case ErrNumber443:
                    return "オートメーションオブジェクトに既定値がありません。";
                case ErrNumber445:
                    return "オブジェクトはこの操作をサポートしていません。";
                case ErrNumber446:
                    return "オブジェクトは名前付き引数をサポートしていません。";
                case ErrNumber447:
                    return "オブジェクトは現在の地域情報の設定をサポートしていません。";
                case ErrNumber448:
                    return "名前付き引数が見つかりません。";
                case ErrNumber449:
                    return "引数を省略できません。";
                case ErrNumber450:
                    return "引数の数が一致しません。";
                case ErrNumber451:
                    return "Property Let プロシージャが未定義で、Property Get プロシージャからオブジェクトが返されないため、プロパティへの代入に失敗しました。";
                case ErrNumber452:
                    return "序数が正しくありません。";
                // Template with two placeholders, an entry name and a DLL file name, formatted
                // only when SetDescriptionInfo receives both objectName and memberName.
                case ErrNumber453:
                    return "エントリ {0} が DLL ファイル {1} 内に見つかりません。";
                case ErrNumber454:
                    return "コードリソースが見つかりません。";
                case ErrNumber455:
                    return "コードリソースのロックに失敗しました。";
                case ErrNumber457:
                    return "このキーは既に割り当てられています。";
                case ErrNumber458:
                    return "サポートされていないデータ型がオートメーション変数で使用されています。";
                case ErrNumber459:
                    return "オブジェクトがこのイベントセットをサポートしていません。";
                case ErrNumber460:
                    return "クリップボードのデータ形式が正しくありません。";
                case ErrNumber461:
                    return "メソッドまたはメンバーが見つかりません。";
                case ErrNumber462:
                    return "リモートサーバーが準備されていません。";
                case ErrNumber463:
                    return "システムにクラスが登録されていません。";
                case ErrNumber480:
                    return "AutoRedraw の画像を作成できません。";
                case ErrNumber481:
                    return "ピクチャが正しくありません。";
                case ErrNumber482:
                    return "プリンターでエラーが発生しました。";
                case ErrNumber483:
                    return "プリンタードライバーは、指定されたプロパティをサポートしていません。";
                case ErrNumber484:
                    return "プリンタ情報の取得に失敗しました。プリンタの設定を確認してください。";
                case ErrNumber485:
                    return "ピクチャの形式が正しくありません。";
                case ErrNumber486:
                    return "このプリンターではフォームを印刷できません。";
                case ErrNumber520:
                    return "クリップボードを空にできません。";
                case ErrNumber521:
                    return "クリップボードを開けません。";
                case ErrNumber735:
                    return "一時ファイルへの保存に失敗しました。";
                case ErrNumber744:
                    return "検索文字列が見つかりません。";
                case ErrNumber746:
                    return "置換後の文字列が長すぎます。";
                // From here to 1006 the texts are templates. 1000, 1001 and 1004–1006 take a class
                // name and a member name, 1002 takes a parameter name, and 1003 has no
                // placeholder.
                case ErrNumber1000:
                    return "{0} クラスに {1} プロパティはありません。";
                case ErrNumber1001:
                    return "{0} クラスに {1} メソッドはありません。";
                case ErrNumber1002:
                    return "引数 {0} が省略されています。";
                case ErrNumber1003:
                    return "引数の数が一致しません。";
                case ErrNumber1004:
                    return "{0} クラスの {1} メソッドが失敗しました。";
                case ErrNumber1005:
                    return "{0} クラスの {1} プロパティを設定できません。";
                case ErrNumber1006:
                    return "{0} クラスの {1} プロパティを取得できません。";
                // The 31000-range numbers get their own texts here, but CreateInnerMessage
                // replaces all of them with the generic application-defined text.
                case ErrNumber31001:
                    return "メモリが不足しています。";
                case ErrNumber31004:
                    return "オブジェクトがありません。";
                case ErrNumber31018:
                    return "クラスが設定されていません。";
                case ErrNumber31027:
                    return "オブジェクトをアクティブにできません。";
                case ErrNumber31032:
                    return "埋め込みオブジェクトが作成できません。";
                case ErrNumber31036:
                    return "ファイルの書き込みに失敗しました。";
                case ErrNumber31037:
                    return "ファイルの読み込みに失敗しました。";
                // Any unlisted number, including 0, -1 (E_FAIL) and -2 (compile error), falls back
                // to the text of 95, so this method never returns null or an empty string.
                default:
                    return "オブジェクトのメソッド、プロパティ呼び出しにおいてエラーが発生しました。";
            }
        }

        /// <summary>
        /// Gives a second wording for an error number. The numbers listed below, mostly component,
        /// form, printer, clipboard, the 1000–1006 templates and the 31000 range, all collapse to
        /// one generic text. Every other number, including unknown ones, is passed on to
        /// CreateMessage, so it ends at the text of 95 if it has no case there.
        /// </summary>
        internal static string CreateInnerMessage(int errorNumber)
        {
            switch (errorNumber)
            {
                case ErrNumber298:
                case ErrNumber320:
                case ErrNumber323:
                case ErrNumber327:
                case ErrNumber328:
                case ErrNumber335:
                case ErrNumber336:
                case ErrNumber337:
                case ErrNumber338:
                case ErrNumber360:
                case ErrNumber361:
                case ErrNumber363:
                case ErrNumber364:
                case ErrNumber365:
                case ErrNumber368:
                case ErrNumber371:
                case ErrNumber400:
                case ErrNumber402:
                case ErrNumber419:
                case ErrNumber425:
                case ErrNumber480:
                case ErrNumber483:
                case ErrNumber484:
                case ErrNumber485:
                case ErrNumber486:
                case ErrNumber520:
                case ErrNumber521:
                case ErrNumber1000:
                case ErrNumber1001:
                case ErrNumber1002:
                case ErrNumber1003:
                case ErrNumber1004:
                case ErrNumber1005:
                case ErrNumber1006:
                case ErrNumber31001:
                case ErrNumber31004:
                case ErrNumber31018:
                case ErrNumber31027:
                case ErrNumber31032:
                case ErrNumber31036:
                case ErrNumber31037:
                    // Generic "application-defined or object-defined error" text shared by every
                    // case listed above.
                    return "アプリケーション定義またはオブジェクト定義のエラーです。";
                default:
                    return CreateMessage(errorNumber);
            }
        }

        /// <summary>
        /// Central handler for an exception caught in generated procedure code. activeErrorNumber
        /// is the procedure's current-error state and is both read and written. Under GoTo the call
        /// returns true and leaves the number set. Under Ignore it returns false and resets the
        /// number to 0. Every other policy, and any error raised while one is already active, ends
        /// in a throw, so the method never returns in those cases. Example: an OverflowException
        /// under Ignore sets the number to 6, logs it, stores it in Err, resets the number to 0 and
        /// returns false.
        /// </summary>
        public static bool EnsureException(Exception ex, int policy, object moduleBase, ref int activeErrorNumber, int sourceLine, bool firstProcedure)
        {
            // TargetInvocationExceptionの場合は内部例外を本体として扱う
            if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
            {
                // Exceptions thrown by members called through reflection arrive wrapped, so the
                // first inner exception is unwrapped before classification. Only one level is
                // removed.
                ex = ex.InnerException;
            }

            // An End-statement exception is not converted, logged or stored in Err, whatever the
            // policy; it always propagates unchanged.
            if (ex is VBARuntimeEndException)
            {
                // Only the first procedure on the call path marks the exception as needing
                // project-level cleanup, so the outermost handler sees the flag. Inner procedures
                // pass it through untouched.
                if (firstProcedure)
                {
                    // いずれにせよプロジェクトごとのクリアは必要
                    ((VBARuntimeEndException)ex).NeedCleanProject = firstProcedure;
                }
                // Rethrows the same exception object rather than a new VBARuntimeException, so its
                // type survives up to the caller that handles End.
                throw ex;
            }

            // origEx stays null only for VBARuntimeException. Every other path sets it, and that
            // choice decides whether the error log is written.
            Exception origEx = null;
            // Error 51 (internal error) is the default number, so any exception type not matched
            // below, for example a NullReferenceException, is reported as 51.
            int activeErr = VBARuntimeException.ErrNumber51;
            VBARuntimeException vbaEx = ex as VBARuntimeException;
            VBARuntimeException newEx = null;
            // Holds a COM message to use as the description when the converted number's own text
            // is a template that would otherwise show unfilled placeholders.
            string checkMessage = null;
            if (vbaEx != null)
            {
                // Same cleanup marking as for End. It is set on the incoming exception so the copy
                // made below inherits it through the copy constructor.
                if (firstProcedure)
                {
                    vbaEx.NeedCleanProject = firstProcedure;
                }
                // An existing VBA error keeps its own number, which may be -2 and then triggers
                // the compile-error rethrow below.
                activeErr = vbaEx.Information.Number;
            }
            else if (ex is OverflowException)
            {
                origEx = ex;
                // Arithmetic overflow from .NET code becomes VBA error 6.
                activeErr = VBARuntimeException.ErrNumber6;
            }
            else if (ex is System.Runtime.InteropServices.COMException)
            {
                origEx = ex;
                // The COM HRESULT is turned into a VBA number by VBAInteropUtil.ConvertHRESULT.
                // For the template numbers 1000–1002 and 1004–1006 the COM message is kept,
                // because no class or member names are available here to fill the template. 1003
                // is left out since its text has no placeholder.
                activeErr = VBAInteropUtil.ConvertHRESULT(((System.Runtime.InteropServices.COMException)ex).ErrorCode);
                switch (activeErr)
                {
                    case VBARuntimeException.ErrNumber1000:
                    case VBARuntimeException.ErrNumber1001:
                    case VBARuntimeException.ErrNumber1002:
                    case VBARuntimeException.ErrNumber1004:
                    case VBARuntimeException.ErrNumber1005:
                    case VBARuntimeException.ErrNumber1006:
                        checkMessage = ((System.Runtime.InteropServices.COMException)ex).Message;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Any other exception keeps the default number 51 and is only logged.
                origEx = ex;
            }

            // Error number -2 bypasses logging, Err and the dialog. The exception is rethrown as
            // it is, after TargetInvocationException unwrapping.
            if (activeErr == VBARuntimeException.ErrNum_CompileError)
            {
                // コンパイル時のエラーは補足せずに投げる
                throw ex;
            }

            // Writes the error log for exceptions that did not start as VBARuntimeException. VBA
            // errors are assumed to be reported through the dialog and Err instead.
            if (origEx != null)
            {
                // VBARuntimeException以外が発生した場合はエラーログを出力する
                MacroErrInfoUtil.MacroExecuteErrLog(origEx, origEx.Message);
            }

            // The copy constructor keeps the number, the description, the dialog-shown flag and
            // any existing call history of the caught VBA error. It adds the module and line only
            // where they are still missing.
            if (vbaEx != null)
            {
                // VBARuntimeExceptionの場合は新しいVBARuntimeExceptionを作る
                newEx = new VBARuntimeException(vbaEx, moduleBase, sourceLine);
            }
            else
            {
                // A fresh exception is built from the number, so its description is
                // CreateMessage(activeErr) and its call history is captured now. Cleanup marking
                // has to be applied here because there is no earlier exception to inherit it from.
                newEx = new VBARuntimeException(activeErr, moduleBase, sourceLine);
                if (firstProcedure)
                {
                    newEx.NeedCleanProject = firstProcedure;
                }
            }
            // A null or empty COM message leaves the template description from CreateMessage in
            // place.
            if (checkMessage != null && 0 < checkMessage.Length)
            {
                newEx.Information.Description = checkMessage;
            }
            // An error raised while another error is still active, such as one inside an On Error
            // GoTo handler, is thrown regardless of policy. ThrowExceptionInner always throws, so
            // nothing below runs in that case.
            if (activeErrorNumber != VBARuntimeException.ErrNumber_NoError)
            {
                // 既にエラーを処理中だった場合は再スローする
                ThrowExceptionInner(newEx, moduleBase);
            }
            // The number is recorded before the policy check, so a GoTo handler sees it as the
            // current error.
            activeErrorNumber = activeErr;
            // The policy arrives as an int and is compared against the enum values. Only GoTo and
            // Ignore suppress the throw.
            if (policy == (int)VBARuntimeException.ErrorHandlingPolicy.GoTo || policy == (int)VBARuntimeException.ErrorHandlingPolicy.Ignore)
            {
                // Err is updated only when the module is a RuntimeModuleBase. For any other module
                // object the error is counted but stays invisible to Err.
                RuntimeModuleBase moduleBaseWithError = moduleBase as RuntimeModuleBase;
                if (moduleBaseWithError != null)
                {
                    // Copies the error details into the module's Err object so VBA code can read
                    // Err.Number and Err.Description after resuming.
                    moduleBaseWithError.GetErrObject().SetErrObject(newEx.Information);
                }

                // Ignore (On Error Resume Next) の場合は activeErrorNumber を 0 に戻す
                activeErrorNumber = (policy == (int)VBARuntimeException.ErrorHandlingPolicy.Ignore ? VBARuntimeException.ErrNumber_NoError : activeErrorNumber);
            }
            else
            {
                // Terminate, Default, ResumeNext, Retry and any unknown policy value all end here,
                // so the error is stored, possibly shown in a dialog, and thrown.
                ThrowExceptionInner(newEx, moduleBase);
            }
            // Reaching this line means the policy was GoTo or Ignore. The result is true for GoTo,
            // telling the caller to jump to its handler, and false for Ignore, whose number was
            // just reset.
            return activeErrorNumber != VBARuntimeException.ErrNumber_NoError;
        }

        /// <summary>
        /// 条件を満たさない場合にVBの番号でエラーをスローする
        /// </summary>
        /// <param name="condition">条件</param>
        /// <param name="errorNumber">エラー番号</param>
        public static void Ensure(bool condition, int errorNumber)
        {
            // Throws only when the condition fails and the number is non-zero, so Ensure(false, 0)
            // does nothing. Example: Ensure(index <= upper, ErrNumber9) throws error 9 when the
            // index is out of range.
            if (!condition && errorNumber != VBARuntimeException.ErrNumber_NoError)
            {
                VBARuntimeException.ThrowException(errorNumber);
            }
        }

        /// <summary>
        /// Shorthand that throws errorNumber when obj is null and does nothing for 0.
        /// </summary>
        public static void EnsureNotNull(object obj, int errorNumber)
        {
            VBARuntimeException.Ensure(obj != null, errorNumber);
        }

        /// <summary>
        /// VBの番号でエラーをスローする
        /// </summary>
        /// <param name="errorNumber">エラー番号</param>
        public static void ThrowException(int errorNumber)
        {
            // This overload skips ThrowExceptionInner. No ErrObject is updated, no dialog appears
            // and the exception carries no module, so the location is filled in later when
            // EnsureException copies it.
            throw CreateException(errorNumber);
        }

        /// <summary>
        /// VBの番号でエラーを作る
        /// </summary>
        /// <param name="errorNumber">エラー番号</param>
        public static VBARuntimeException CreateException(int errorNumber)
        {
            // Uses the module-name constructor with an empty name and line -1. The empty Source
            // and negative line are exactly what UpdateSourceAndLine treats as missing, so a later
            // copy made with a real module replaces them. No call history or debug flag is
            // captured here.
            return new VBARuntimeException(errorNumber, string.Empty, -1);
        }

        /// <summary>
        /// VBの番号でエラーをスローする
        /// </summary>
        /// <param name="errorNumber">エラー番号</param>
        /// <param name="moduleBase">エラーが発生したモジュールの情報（エラーの位置表示に使用）</param>
        /// <param name="sourceLine">エラーが発生した行番号（同上）</param>
        public static void ThrowException(int errorNumber, object moduleBase, int sourceLine)
        {
            // Full throwing path: the location and call history come from moduleBase, then the
            // exception is stored in Err, the dialog may be shown and the exception is thrown.
            VBARuntimeException.ThrowExceptionInner(new VBARuntimeException(errorNumber, moduleBase, sourceLine), moduleBase);
        }

        /// <summary>
        /// VBARuntimeExceptionをVBのExceptionにデータ部を引き渡してスローする
        /// </summary>
        /// <param name="baseEx">VBARuntimeException</param>
        /// <param name="moduleBase">エラーが発生したモジュールの情報（エラーの位置表示に使用）</param>
        /// <param name="sourceLine">エラーが発生した行番号（同上）</param>
        public static void ThrowCopyException(VBARuntimeException baseEx, object moduleBase, int sourceLine)
        {
            // The new exception wraps baseEx as its InnerException and takes over its number,
            // description, names and dialog flag, filling in the location from moduleBase only
            // where baseEx lacks one.
            VBARuntimeException newEx = new VBARuntimeException(baseEx, moduleBase, sourceLine);
            VBARuntimeException.ThrowExceptionInner(newEx, moduleBase);
        }

        /// <summary>
        /// VBARuntimeExceptionをスローする内部処理
        /// </summary>
        /// <param name="newEx">VBARuntimeException</param>
        /// <param name="moduleBase">エラーが発生したモジュールの情報（エラーの位置表示に使用）</param>
        private static void ThrowExceptionInner(VBARuntimeException newEx, object moduleBase)
        {
            // Any module object that is not a RuntimeModuleBase leaves info null, and that null
            // later suppresses the dialog entirely.
            RuntimeModuleBase moduleBaseWithError = moduleBase as RuntimeModuleBase;

            ErrObject info = null;
            if (moduleBaseWithError != null)
            {
                info = moduleBaseWithError.GetErrObject();
                // The exception is handed to the module's ErrObject before any dialog appears, so
                // the error state is in place even if the dialog path throws VBABreakException
                // instead.
                info.SetException(newEx);
            }

            // Re-reads the debug flag from the module's environment right before ShowDialog
            // chooses which box to display. If no environment can be found, the flag already on
            // the exception is kept.
            newEx.UpdateVBADebugMode(moduleBase);

            // ShowDialog can throw VBABreakException itself, in which case the throw below is
            // never reached.
            VBARuntimeException.ShowDialog(newEx, info, moduleBaseWithError);

            // This method never returns normally; callers rely on that for control flow, for
            // example in EnsureException's nested-error branch.
            throw newEx;
        }

        /// <summary>
        /// Shows the error to the user at most once per chain of copied exceptions, because
        /// ShownErrorDialog is copied into every wrapping exception. Nothing is shown when the
        /// module had no ErrObject. In debug mode a two-button box is always shown. Otherwise a
        /// plain box appears only when the ErrObject's ShowRuntimeExceptionDialog flag is set.
        /// </summary>
        private static void ShowDialog(VBARuntimeException ex, ErrObject errObj, RuntimeModuleBase mb)
        {
            if (errObj != null && !ex.ShownErrorDialog)
            {
                if (ex.VBADebugMode)
                {
                    // Cancel is the default so that a box that fails to return a value never
                    // triggers a break.
                    DialogResult dr = DialogResult.Cancel;
                    // The using block disposes the component, and Dispose removes the hook as
                    // well, so it cannot outlive this call.
                    using (var msg = new VBARuntimeException.ButtonTextCustomizableMessageBox())
                    {
                        // The buttons are relabelled but keep their result codes. The left OK
                        // button reads "デバッグ" (debug) and still returns OK; Cancel reads "OK" and
                        // returns Cancel.
                        msg.ButtonText.OK = "デバッグ";
                        msg.ButtonText.Cancel = "OK";
                        // The fixed caption is shared with the plain box below. The text is the
                        // instance CreateMessage with the description, expression, location and
                        // call history.
                        dr = msg.Show(ex.CreateMessage(), "Sheet Studio", MessageBoxButtons.OKCancel, MessageBoxIcon.Hand);
                    }
                    // The flag is set before the possible break throw, so the wrapping break
                    // exception cannot cause a second dialog for the same error.
                    ex.ShownErrorDialog = true;
                    // Choosing the debug button breaks only when a managed debugger is attached;
                    // otherwise the choice acts like OK and the runtime exception is thrown as
                    // usual.
                    if (DialogResult.OK == dr && System.Diagnostics.Debugger.IsAttached)
                    {
                        // Replaces the pending VBARuntimeException with a break exception that
                        // wraps it; ThrowExceptionInner's own throw is then skipped.
                        throw new VBABreakException(ex);
                    }
                }
                else if (errObj.ShowRuntimeExceptionDialog)
                {
                    // The plain box has only an OK button, so its result is ignored.
                    System.Windows.Forms.MessageBox.Show(ex.CreateMessage(), "Sheet Studio", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    ex.ShownErrorDialog = true;
                }
            }
        }

        #region メッセージ表示用のやつ

        /// <summary>
        /// MessageBoxのボタンの表示テキストを変更する機能を持ったComponent。
        /// </summary>
        public class ButtonTextCustomizableMessageBox : Component
        {
            /// <summary>
            /// Labels applied to the next message box shown through Show. A property left null
            /// keeps the system's default text for that button.
            /// </summary>
            public CustomButtonText ButtonText { get; set; } = new CustomButtonText();

            /// <summary>
            /// One optional label per standard message box button. Only non-null values are written
            /// to the dialog.
            /// </summary>
            public class CustomButtonText
            {
                public string OK { get; set; } = null;
                public string Cancel { get; set; } = null;
                public string Abort { get; set; } = null;
                public string Retry { get; set; } = null;
                public string Ignore { get; set; } = null;
                public string Yes { get; set; } = null;
                public string No { get; set; } = null;
            }

            /// <summary>
            /// Win32 entry points used to watch window activation on the current thread. The hook
            /// callback is passed as a delegate, so the runtime marshals it to a native function
            /// pointer.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            private static extern IntPtr SetWindowsHookEx(int hookType, HOOKPROC hookDelegate, IntPtr hInstance, IntPtr threadId);

            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            private static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            private static extern bool UnhookWindowsHookEx(IntPtr hook);

            /// <summary>
            /// Returns the native thread id. Because SetWindowsHookEx receives it together with a
            /// null module handle, the hook is limited to this thread.
            /// </summary>
            [DllImport("kernel32.dll")]
            private static extern IntPtr GetCurrentThreadId();

            /// <summary>
            /// Sets the text of a child control of a dialog window identified by its control id.
            /// The button ids below are the ids the message box gives its buttons.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            private static extern bool SetDlgItemText(IntPtr hWnd, int nIDDlgItem, string lpString);

            /// <summary>
            /// Pins the hook delegate so it is not collected while the native hook still holds a
            /// pointer to it. Its IsAllocated state also tells EndHook whether a hook is active.
            /// </summary>
            private GCHandle hookDelegate;
            private delegate IntPtr HOOKPROC(int nCode, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// WH_CBT selects the computer-based-training hook type, and HCBT_ACTIVATE is the
            /// notification sent just before a window is activated. The ID_BUT values match the
            /// standard dialog button ids IDOK through IDNO.
            /// </summary>
            private const int WH_CBT = 5;
            private const int HCBT_ACTIVATE = 5;
            private const int ID_BUT_OK = 1;
            private const int ID_BUT_CANCEL = 2;
            private const int ID_BUT_ABORT = 3;
            private const int ID_BUT_RETRY = 4;
            private const int ID_BUT_IGNORE = 5;
            private const int ID_BUT_YES = 6;
            private const int ID_BUT_NO = 7;

            /// <summary>
            /// Native hook handle. Zero means no hook is installed, and EndHook resets it to zero
            /// after unhooking.
            /// </summary>
            private IntPtr hook = IntPtr.Zero;

            /// <summary>
            /// Installs the hook immediately before the blocking MessageBox.Show on the same
            /// thread, so the box's activation is the first one the hook sees. The finally block
            /// removes the hook even if Show throws. The returned DialogResult comes from the
            /// unchanged button ids, so relabelling never changes which result a button produces.
            /// </summary>
            public DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icons)
            {
                try
                {
                    BeginHook();
                    return MessageBox.Show(text, caption, buttons, icons);
                }
                finally
                {
                    EndHook();
                }
            }

            /// <summary>
            /// Any earlier hook is removed first, so calling Show twice on the same instance does
            /// not leave a stray hook or pinned delegate behind.
            /// </summary>
            private void BeginHook()
            {
                EndHook();
                // The same delegate instance is both pinned and passed to native code. Pinning a
                // different instance would leave the one native code uses unprotected.
                var dele = new HOOKPROC(HookProc);
                hookDelegate = GCHandle.Alloc(dele);
                hook = SetWindowsHookEx(WH_CBT, dele, IntPtr.Zero, GetCurrentThreadId());
            }

            /// <summary>
            /// Can be called any number of times. After Free, IsAllocated is false and later calls
            /// do nothing. An unhook failure is only logged, and the handle is cleared in finally
            /// whether or not the unhook succeeded.
            /// </summary>
            private void EndHook()
            {
                if (this.hookDelegate.IsAllocated)
                {
                    if (hook != IntPtr.Zero)
                    {
                        try
                        {
                            UnhookWindowsHookEx(hook);
                        }
                        catch (Exception exp)
                        {
                            MacroErrInfoUtil.ExceptionLog("VBA ShowMessageBox: Error UnhookWindowsHookEx: ", exp);
                        }
                        finally
                        {
                            hook = IntPtr.Zero;
                        }
                    }
                    // The GCHandle is freed only after the native hook is gone, so native code
                    // never calls a delegate that is no longer pinned.
                    this.hookDelegate.Free();
                }
            }

            /// <summary>
            /// Covers a component that is disposed while a hook is still installed, for example
            /// when BeginHook ran but Show did not finish normally.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                EndHook();
                base.Dispose(disposing);
            }

            /// <summary>
            /// Runs on every CBT notification for this thread. On activation, wParam is the handle
            /// of the window being activated, which is the message box. Only the non-null labels
            /// are applied, and an id the box lacks, such as Yes on an OK/Cancel box, simply has no
            /// effect. The hook then removes itself, so only the first activation is relabelled.
            /// </summary>
            internal IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
            {
                if (nCode == HCBT_ACTIVATE)
                {
                    if (ButtonText.Abort != null)
                    {
                        SetDlgItemText(wParam, ID_BUT_ABORT, ButtonText.Abort);
                    }
                    if (ButtonText.Cancel != null)
                    {
                        SetDlgItemText(wParam, ID_BUT_CANCEL, ButtonText.Cancel);
                    }
                    if (ButtonText.Ignore != null)
                    {
                        SetDlgItemText(wParam, ID_BUT_IGNORE, ButtonText.Ignore);
                    }
                    if (ButtonText.No != null)
                    {
                        SetDlgItemText(wParam, ID_BUT_NO, ButtonText.No);
                    }
                    if (ButtonText.OK != null)
                    {
                        SetDlgItemText(wParam, ID_BUT_OK, ButtonText.OK);
                    }
                    if (ButtonText.Retry != null)
                    {
                        SetDlgItemText(wParam, ID_BUT_RETRY, ButtonText.Retry);
                    }
                    if (ButtonText.Yes != null)
                    {
                        SetDlgItemText(wParam, ID_BUT_YES, ButtonText.Yes);
                    }
                    // Removing the hook here stops later activations on this thread, such as other
                    // windows opened while the box is up, from being relabelled.
                    EndHook();
                }
                // Passes the notification on down the hook chain. The call also runs for
                // notifications that are not activation events.
                return CallNextHookEx(hook, nCode, wParam, lParam);
            }
        }
        #endregion

        /// <summary>
        /// 初回のプロシージャでエラーが発生し、プロジェクトごとのクリアが必要かどうか
        /// </summary>
        public bool NeedCleanProject { get; private set; }

        /// <summary>
        /// オリジナルの情報を保持しているかどうか
        /// </summary>
        public bool HasCustomInformation { get; set; }

        /// <summary>
        /// エラー情報
        /// </summary>
        public ErrObject Information { get; private set; }

        /// <summary>
        /// エラーダイアログを表示したか
        /// </summary>
        public bool ShownErrorDialog { get; set; }

        /// <summary>
        /// エラー発生時のオブジェクト名
        /// </summary>
        private string ObjectName { get; set; }

        /// <summary>
        /// Member and parameter names used in the expression and argument lines of the dialog text.
        /// Like ObjectName, they are set only once through SetDescriptionInfo.
        /// </summary>
        private string MemberName { get; set; }
        /// <summary>
        /// Printed on its own "引数" (argument) line when non-empty. It is also the value formatted
        /// into the 1002 template.
        /// </summary>
        private string ParameterName { get; set; }

        /// <summary>
        /// ファイルが見つからないエラーでのファイル名
        /// </summary>
        private string FileName { get; set; }

        /// <summary>
        /// エラー発生時点のプロシージャの実行スタックのトレース情報を格納する
        /// </summary>
        private string ProcedureStackTrace { get; set; }

        /// <summary>
        /// VBAデバッグモードかどうか
        /// </summary>
        public bool VBADebugMode { get; set; }

        /// <summary>
        /// VBARuntimeExceptionからVBARuntimeExceptionを生成する
        /// </summary>
        /// <param name="baseEx">元データの格納されているVBARuntimeException</param>
        protected VBARuntimeException(VBARuntimeException baseEx)
            : base(baseEx.Message, baseEx)
        {
            // Plain copy used by derived types. Unlike the private copy constructor, it does not
            // fill in the location or read the debug flag from an environment; everything,
            // including a null call history, is taken from baseEx.
            this.ProcedureStackTrace = baseEx.ProcedureStackTrace;
            this.NeedCleanProject = baseEx.NeedCleanProject;
            this.HasCustomInformation = baseEx.HasCustomInformation;
            this.ShownErrorDialog = baseEx.ShownErrorDialog;

            // The exception gets its own ErrObject instance, filled from baseEx through
            // SetErrObject, instead of sharing the reference held by baseEx.
            this.Information = new ErrObject();
            this.Information.SetErrObject(baseEx.Information);

            this.ObjectName = baseEx.ObjectName;
            this.MemberName = baseEx.MemberName;
            this.ParameterName = baseEx.ParameterName;
            this.FileName = baseEx.FileName;

            // The debug flag is copied as is, because this constructor has no module to read it
            // from.
            this.VBADebugMode = baseEx.VBADebugMode;
        }

        /// <summary>
        /// VBARuntimeExceptionからVBARuntimeExceptionを生成する
        /// </summary>
        /// <param name="baseEx">元データの格納されているVBARuntimeException</param>
        /// <param name="moduleBase">エラーが発生したモジュールの情報（エラーの位置表示に使用）</param>
        /// <param name="sourceLine">エラーが発生した行番号（同上）</param>
        private VBARuntimeException(VBARuntimeException baseEx, object moduleBase, int sourceLine)
            : base(baseEx.Message, baseEx)
        {
            // The call history recorded where the error was first raised is kept. A new one is
            // captured at this module only when baseEx has none, for example when baseEx came from
            // CreateException.
            if (baseEx.ProcedureStackTrace != null && baseEx.ProcedureStackTrace.Length > 0)
            {
                this.ProcedureStackTrace = baseEx.ProcedureStackTrace;
            }
            else
            {
                this.ProcedureStackTrace = CreateProcedureStackTrace(moduleBase);
            }
            // Cleanup need, custom-information flag and dialog flag all carry over, so a rethrown
            // copy still blocks SetDescriptionInfo and shows no second dialog.
            this.NeedCleanProject = baseEx.NeedCleanProject;
            this.HasCustomInformation = baseEx.HasCustomInformation;
            this.ShownErrorDialog = baseEx.ShownErrorDialog;

            this.Information = new ErrObject();
            this.Information.SetErrObject(baseEx.Information);
            // Has to run after the ErrObject copy, because it only fills Source and SourceLine
            // where the copied values are empty or negative.
            UpdateSourceAndLine(moduleBase, sourceLine);

            this.ObjectName = baseEx.ObjectName;
            this.MemberName = baseEx.MemberName;
            this.ParameterName = baseEx.ParameterName;
            this.FileName = baseEx.FileName;

            // Overwrites the copied debug flag with the current environment's value when one is
            // reachable; otherwise the copied value stays.
            UpdateVBADebugMode(moduleBase);
        }

        /// <summary>
        /// エラー番号(Information.Number)からVBARuntimeExceptionを生成する
        /// </summary>
        /// <param name="errorNumber">エラー番号</param>
        /// <param name="moduleBase">エラーが発生したモジュールの情報（エラーの位置表示に使用）</param>
        /// <param name="sourceLine">エラーが発生した行番号（同上）</param>
        private VBARuntimeException(int errorNumber, object moduleBase, int sourceLine)
            : base(CreateMessage(errorNumber))
        {
            // Captures the call history at construction time, so it shows the procedures running
            // when the error was created, not when it is later shown.
            this.ProcedureStackTrace = CreateProcedureStackTrace(moduleBase);
            this.NeedCleanProject = false;
            this.HasCustomInformation = false;
            this.ShownErrorDialog = false;

            this.Information = new ErrObject();
            // Number, line and description are set directly from the arguments. Description equals
            // the base Message, so unfilled templates show their placeholders until
            // SetDescriptionInfo formats them.
            this.Information.Number = errorNumber;
            this.Information.SourceLine = sourceLine;
            this.Information.Description = CreateMessage(errorNumber);

            // The line check has no effect here because SourceLine was just set to the same value;
            // the call matters for filling Source from moduleBase when the fresh ErrObject holds
            // an empty one.
            UpdateSourceAndLine(moduleBase, sourceLine);

            this.ObjectName = null;
            this.MemberName = null;
            this.ParameterName = null;
            this.FileName = null;

            UpdateVBADebugMode(moduleBase);
        }

        /// <summary>
        /// エラー番号(Information.Number)からVBARuntimeExceptionを生成する
        /// </summary>
        /// <param name="errorNumber">エラー番号</param>
        /// <param name="moduleName">エラーが発生したモジュールのクラス名</param>
        /// <param name="sourceLine">エラーが発生した行番号</param>
        protected VBARuntimeException(int errorNumber, string moduleName, int sourceLine)
            : base(CreateMessage(errorNumber))
        {
            // This constructor captures no call history and no debug flag. A null moduleName
            // becomes "不明なソース" (unknown source), while an empty name stays empty, which lets a
            // later copy replace it with the real module.
            this.NeedCleanProject = false;
            this.HasCustomInformation = false;
            this.ShownErrorDialog = false;

            this.Information = new ErrObject();
            this.Information.Number = errorNumber;
            this.Information.SourceLine = sourceLine;
            this.Information.Description = CreateMessage(errorNumber);
            this.Information.Source = moduleName == null ? "不明なソース" : moduleName;

            this.ObjectName = null;
            this.MemberName = null;
            this.ParameterName = null;
            this.FileName = null;
        }

        /// <summary>
        /// Leaves VBADebugMode untouched when the module is not a RuntimeModuleBase, has no project
        /// or has no environment, so the flag keeps whatever value was copied or set earlier.
        /// </summary>
        private void UpdateVBADebugMode(object moduleBase)
        {
            RuntimeModuleBase modBase = moduleBase as RuntimeModuleBase;
            if (modBase == null || modBase.GetProject() == null)
            {
                return;
            }
            RuntimeVBAEnvironment env = modBase.GetEnvironment();
            if (env == null)
            {
                return;
            }
            this.VBADebugMode = env.IsVBADebugMode;
        }

        private void UpdateSourceAndLine(object moduleBase, int sourceLine)
        {
            if (0 > this.Information.SourceLine)
            {
                this.Information.SourceLine = sourceLine;
            }

            if (string.Empty == this.Information.Source && moduleBase != null)
            {
                RuntimeModuleBase moduleBaseWithError = moduleBase as RuntimeModuleBase;
                if (moduleBaseWithError == null)
                {
                    this.Information.Source = "不明なソース";
                }
                else
                {
                    this.Information.Source = moduleBaseWithError.GetSource();
                }
            }
        }

        /// <summary>
        /// オブジェクト名、メソッド名、引数名設定する(基底のmessageは変化させない)
        /// </summary>
        /// <param name="objectName">オブジェクト名</param>
        /// <param name="memberName">メソッド名</param>
        /// <param name="parameterName">引数名</param>
        public void SetDescriptionInfo(string objectName, string memberName, string parameterName)
        {
            // Runs only once per exception. A later call is ignored if custom information is
            // flagged or if any of the three names is already set. Because the check looks at the
            // fields, a first call with all three names null does not block a later call.
            if (this.HasCustomInformation || this.ObjectName != null || this.ParameterName != null || this.MemberName != null)
            {
                // 既に情報が入っていたら再設定はしない
                return;
            }

            // Tracks whether Description was formatted from a template. If not, Description is
            // reset to Message at the end.
            bool specialDescriptionMode = false;   
            // Chooses how to use the names based on the error number. Template numbers format
            // Message, 53 records a file name, and every other number only stores the names for
            // the dialog.
            switch (this.Information.Number)
            {
                case ErrNumber1000:
                case ErrNumber1001:
                case ErrNumber1004:
                case ErrNumber1005:
                case ErrNumber1006:
                    if (objectName != null && memberName != null)
                    {
                        // Message holds the unformatted template, either from CreateMessage or
                        // copied from the base exception. Example: 1001 with objectName "Range"
                        // and memberName "Foo" gives "Range クラスに Foo メソッドはありません。" (class Range has
                        // no method Foo).
                        this.Information.Description = string.Format(this.Message, objectName, memberName);
                        specialDescriptionMode = true;
                    }
                    break;
                case ErrNumber1002:
                    if (parameterName != null)
                    {
                        // Fills the single placeholder of the 1002 template with the parameter
                        // name.
                        this.Information.Description = string.Format(this.Message, parameterName);
                        specialDescriptionMode = true;
                    }
                    break;
                // For file-not-found, the object name is taken as the file name and shown on its
                // own line. The description itself is not formatted.
                case ErrNumber53:
                    if (objectName != null)
                    {
                        this.FileName = objectName;
                    }
                    break;
                case ErrNumber453:
                    if (objectName != null && memberName != null)
                    {
                        // Same two-argument formatting as the 1000-range templates, with the entry
                        // and DLL names.
                        this.Information.Description = string.Format(this.Message, objectName, memberName);
                        specialDescriptionMode = true;
                    }
                    break;
                // 1003 has no placeholders, so its description is only reset to Message below.
                case ErrNumber1003:
                default:
                    break;
            }

            // Names are stored even when null. They make later calls no-ops and control which
            // lines CreateMessage prints.
            this.ObjectName = objectName;
            this.MemberName = memberName;
            this.ParameterName = parameterName;
            if (!specialDescriptionMode)
            {
                // Without a formatted template, Description is reset to the base message,
                // replacing any other description set earlier, such as a COM message from
                // EnsureException.
                this.Information.Description = this.Message;
            }

         }

        /// <summary>
        /// Returns null when no project or environment can be reached. CreateMessage then leaves
        /// out the call-history section.
        /// </summary>
        private string CreateProcedureStackTrace(object moduleBase)
        {
            RuntimeModuleBase modBase = moduleBase as RuntimeModuleBase;
            if (modBase == null || modBase.GetProject() == null)
            {
                return null;
            }
            RuntimeVBAEnvironment env = modBase.GetEnvironment();
            if (env == null)
            {
                return null;
            }
            return env.CreateExecutingProcedureInfos();
        }
        #region ToString
        /// <summary>
        /// 自身のメッセージを作成する
        /// </summary>
        /// <returns>自身の情報を含んだメッセージ</returns>
        public virtual string CreateMessage()
        {
            // Builds the dialog text section by section. The header and cause appear only when
            // there is a description. The expression, argument and file lines appear only when
            // their values are non-empty. The location line is always present, and the call
            // history appears when one was captured.
            StringBuilder sb = new StringBuilder();
            if (this.Information.Description != null && 0 < this.Information.Description.Length)
            {
                sb.AppendLine("マクロの実行中にエラーが発生しました。");
                sb.AppendLine("");
                sb.AppendLine("[詳細情報]");
                // The cause line is printed as the description followed by the number in
                // parentheses, for example "原因：オーバーフローしました。(6)" (cause: overflow occurred (6)).
                sb.Append("原因："); // 原因
                sb.Append(this.Information.Description);
                sb.Append("(");
                sb.Append(this.Information.Number);
                sb.Append(")");
                sb.AppendLine("");
            }
            if (this.ObjectName != null && 0 < this.ObjectName.Length)
            {
                sb.Append("式　："); // 式
                // A leading underscore is removed from object names longer than one character, so
                // "_Worksheet" prints as "Worksheet". A lone "_" is printed unchanged.
                if (1 < this.ObjectName.Length && '_' == this.ObjectName[0])
                {
                    sb.Append(this.ObjectName.Substring(1));
                }
                else
                {
                    sb.Append(this.ObjectName);
                }
                // The member is appended with a dot only when an object name exists. A member name
                // without an object name is not shown.
                if (this.MemberName != null && 0 < this.MemberName.Length)
                {
                    sb.Append(".");
                    sb.Append(this.MemberName);
                }
                sb.AppendLine("");
            }
            if (this.ParameterName != null && 0 < this.ParameterName.Length)
            {
                sb.Append("引数："); // 引数：
                sb.AppendLine(this.ParameterName);
            }
            if (this.FileName != null && 0 < this.FileName.Length)
            {
                sb.Append("ファイル名："); // ファイル名：
                sb.AppendLine(this.FileName);
            }
            // The location is printed even when unknown, which gives text such as "位置：不明なソース:-1"
            // (location: unknown source:-1) for an exception never copied with a module.
            sb.Append("位置："); // 位置
            sb.Append(this.Information.Source); // ModuleName
            sb.Append(":");
            sb.Append(this.Information.SourceLine); // 行
            sb.AppendLine("");

            // The call history is printed as one preformatted block, exactly as the environment's
            // CreateExecutingProcedureInfos produced it.
            if (this.ProcedureStackTrace != null && this.ProcedureStackTrace.Length > 0)
            {
                sb.AppendLine("呼び出し履歴：");
                sb.AppendLine(this.ProcedureStackTrace);
            }

            return sb.ToString();
        }
        #endregion

        #region ErrorHandlingPolicy - On Error
        /// <summary>
        /// エラーハンドリング設定
        /// </summary>
        public enum ErrorHandlingPolicy : int
        {
            /// <summary>
            /// エラー時に処理を終了する
            /// </summary>
            Terminate = 0,

            /// <summary>
            /// 例外の握りつぶし
            /// On Error Resume Next相当
            /// </summary>
            Ignore = 1,

            /// <summary>
            /// 該当行にジャンプ
            /// On Error GoTo相当
            /// </summary>
            GoTo = 2,

            /// <summary>
            /// 未設定時
            /// </summary>
            Default = 3,

            /// <summary>
            /// Resume Next相当
            /// </summary>
            ResumeNext = 4,

            /// <summary>
            /// リトライ
            /// </summary>
            Retry = 5
        }
        #endregion
    }
}
