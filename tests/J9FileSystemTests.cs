using System;
using System.IO;
using Microsoft.VisualBasic;
using VBARuntime.Model;
using VBARuntime.Runtime;
using Xunit;
using FileFunctions = VBARuntime.Runtime.StandardFunction.FileSystem;
using Files = VBARuntime.Runtime.FileSystem;
using Interaction = VBARuntime.Runtime.StandardFunction.Interaction;

/// <summary>J9: the file-system functions on real folders and files in a temporary folder.</summary>
public class J9FileSystemTests : IDisposable
{
    private readonly string dir = Path.GetTempPath() + "J9-" + Guid.NewGuid().ToString("N");
    private readonly MacroHost host = new MacroHost();

    public J9FileSystemTests()
    {
        Directory.CreateDirectory(dir + "/sub");
        File.WriteAllText(dir + "/a.txt", "one\r\ntwo");
        File.WriteAllText(dir + "/Zeta.txt", "z");
        File.WriteAllText(dir + "/.hid", "h");
        host.AddModule<J9Module>();
    }

    public void Dispose()
    {
        Files.FileClose(new int[0]);
        host.Dispose();
        Directory.Delete(dir, true);
    }

    public class J9Module : RuntimeModuleBase
    {
        // Function Listing(F As String) As String
        //     Dim f As Integer, s As String
        //     MkDir F & "/data"
        //     f = FreeFile: Open F & "/data/b.txt" For Output As #f: Print #f, "hello": Close #f
        //     FileCopy F & "/data/b.txt", F & "/data/A.txt"
        //     s = Dir(F & "/data/*.txt")
        //     Do While s <> "": Listing = Listing & s & "=" & FileLen(F & "/data/" & s) & ";": s = Dir: Loop
        //     Kill F & "/data/*.txt": RmDir F & "/data"
        // End Function
        public static Variant Listing(J9Module me, [Param(VariantTypeCode.String)] Variant F)
        {
            return MacroHost.Body(me, () =>
            {
                string data = F + "/data", listing = "";
                FileFunctions.MkDir(data);
                int f = FileFunctions.FreeFile(Variant.CreateMissing());
                Files.FileOpen(f, data + "/b.txt", OpenMode.Output, OpenAccess.Default, OpenShare.Default, -1);
                Files.Print(f, new[] { Variant.CreateString("hello") }, new[] { false }, null);
                Files.FileClose(new[] { f });
                FileFunctions.FileCopy(data + "/b.txt", data + "/A.txt");
                string s = FileFunctions.Dir(Variant.CreateString(data + "/*.txt"), 0);
                while (!string.IsNullOrEmpty(s))
                {
                    listing += s + "=" + FileFunctions.FileLen(data + "/" + s) + ";";
                    s = FileFunctions.Dir(Variant.CreateMissing(), 0);
                }
                FileFunctions.Kill(data + "/*.txt");
                FileFunctions.RmDir(data);
                return Variant.CreateString(listing);
            });
        }

        // Function DirAll(Pattern As String, Attr As Integer, Again As Boolean) As String
        //     s = Dir(Pattern, Attr)
        //     Do While s <> "": DirAll = DirAll & s & ";": s = Dir: Loop
        //     If Again Then s = Dir
        // End Function
        public static Variant DirAll(J9Module me, [Param(VariantTypeCode.String)] Variant Pattern, [Param(VariantTypeCode.Integer)] Variant Attr, [Param(VariantTypeCode.Boolean)] Variant Again)
        {
            return MacroHost.Body(me, () =>
            {
                string all = "", s = FileFunctions.Dir(Pattern, Attr.ToInteger());
                while (!string.IsNullOrEmpty(s))
                {
                    all += s + ";";
                    s = FileFunctions.Dir(Variant.CreateMissing(), 0);
                }
                if (Again.ToBoolean())
                {
                    FileFunctions.Dir(Variant.CreateMissing(), 0);
                }
                return Variant.CreateString(all);
            });
        }

        // Function Cd(F As String) As String: ChDir F: MkDir "rel": Cd = CurDir: End Function
        public static Variant Cd(J9Module me, [Param(VariantTypeCode.String)] Variant F)
        {
            return MacroHost.Body(me, () =>
            {
                FileFunctions.ChDir(F.ToString());
                FileFunctions.MkDir("rel");
                return FileFunctions.CurDir(Variant.CreateMissing());
            });
        }

        // Function Attributes(F As String) As String
        //     Attributes = FileLen(F & "/a.txt") & "|" & GetAttr(F & "/a.txt") & "|" & GetAttr(F & "/sub") & "|" & GetAttr(F & "/.hid")
        //     SetAttr F & "/a.txt", vbReadOnly: Attributes = Attributes & "|" & GetAttr(F & "/a.txt")
        //     SetAttr F & "/a.txt", vbNormal: Attributes = Attributes & "|" & GetAttr(F & "/a.txt") & "|" & FileDateTime(F & "/a.txt")
        // End Function
        public static Variant Attributes(J9Module me, [Param(VariantTypeCode.String)] Variant F)
        {
            return MacroHost.Body(me, () =>
            {
                string a = F + "/a.txt";
                string result = string.Join("|", FileFunctions.FileLen(a), Interaction.GetAttr(a), Interaction.GetAttr(F + "/sub"), Interaction.GetAttr(F + "/.hid"));
                FileFunctions.SetAttr(a, 1);
                result += "|" + Interaction.GetAttr(a);
                FileFunctions.SetAttr(a, 0);
                return Variant.CreateString(result + "|" + Interaction.GetAttr(a) + "|" + FileFunctions.FileDateTime(a));
            });
        }

        // Function OpenFile(P As String) As String
        //     Dim f As Integer, b
        //     f = FreeFile: Open P For Input As #f
        //     OpenFile = f & "|" & FreeFile & "|" & FreeFile(1) & "|" & FileAttr(f, 1) & "|" & Input(5, #f) & "|" & Seek(f) & "|" & LOF(f) & "|" & EOF(f)
        //     Close #f: Open P For Binary As #f
        //     Seek #f, 6: b = InputB(2, #f)
        //     OpenFile = OpenFile & "|" & FileAttr(f, 1) & "|" & b(0) & "," & b(1) & "|" & Loc(f) & "|" & Seek(f): Close #f
        // End Function
        public static Variant OpenFile(J9Module me, [Param(VariantTypeCode.String)] Variant P)
        {
            return MacroHost.Body(me, () =>
            {
                int f = FileFunctions.FreeFile(Variant.CreateMissing());
                Files.FileOpen(f, P.ToString(), OpenMode.Input, OpenAccess.Default, OpenShare.Default, -1);
                string result = string.Join("|", f, FileFunctions.FreeFile(Variant.CreateMissing()), FileFunctions.FreeFile(Variant.CreateInteger(1)), FileFunctions.FileAttr(f, 1),
                    FileFunctions.Input(Variant.CreateLong(5), f), FileFunctions.Seek(f), FileFunctions.LOF(f), FileFunctions.EOF(f));
                Files.FileClose(new[] { f });
                Files.FileOpen(f, P.ToString(), OpenMode.Binary, OpenAccess.Default, OpenShare.Default, -1);
                Files.Seek(f, 6);
                VariantArray b = FileFunctions.InputB(Variant.CreateLong(2), f).GetArray();
                result += "|" + string.Join("|", FileFunctions.FileAttr(f, 1), b.GetElement(0) + "," + b.GetElement(1), FileFunctions.Loc(f), FileFunctions.Seek(f));
                Files.FileClose(new[] { f });
                return Variant.CreateString(result);
            });
        }

        // Function CountGets(P As String, Random As Boolean, Size As Integer) As Integer
        //     Dim x  ' Byte, Integer or Long by Size
        //     If Random Then Open P For Random As #1 Len = Size Else Open P For Binary As #1
        //     Do While Not EOF(1) And CountGets < 10: Get #1, , x: CountGets = CountGets + 1: Loop
        //     Close #1
        // End Function
        public static Variant CountGets(J9Module me, [Param(VariantTypeCode.String)] Variant P, [Param(VariantTypeCode.Boolean)] Variant Random, [Param(VariantTypeCode.Integer)] Variant Size)
        {
            return MacroHost.Body(me, () =>
            {
                int size = Size.ToInteger(), count = 0;
                Files.FileOpen(1, P.ToString(), Random.ToBoolean() ? OpenMode.Random : OpenMode.Binary, OpenAccess.Default, OpenShare.Default, Random.ToBoolean() ? size : -1);
                while (!FileFunctions.EOF(1) && count < 10)
                {
                    Variant x = (size == 1 ? Variant.CreateByte(0) : size == 2 ? Variant.CreateInteger(0) : Variant.CreateLong(0)).ChangeByRefType();
                    Files.FileGet(1, x, me, -1, false, new int[0], 0);
                    count++;
                }
                Files.FileClose(new[] { 1 });
                return Variant.CreateInteger((short)count);
            });
        }

        // Sub Fail(Op As String, F As String): each case runs the function named by Op in folder F.
        public static Variant Fail(J9Module me, [Param(VariantTypeCode.String)] Variant Op, [Param(VariantTypeCode.String)] Variant F)
        {
            return MacroHost.Body(me, () =>
            {
                string f = F.ToString();
                switch (Op.ToString())
                {
                    case "KillMissing": FileFunctions.Kill(f + "/none"); break;
                    case "KillInMissingFolder": FileFunctions.Kill(f + "/none/x"); break;
                    case "FileCopyMissing": FileFunctions.FileCopy(f + "/none", f + "/b.txt"); break;
                    case "FileCopyIntoMissingFolder": FileFunctions.FileCopy(f + "/a.txt", f + "/none/b.txt"); break;
                    case "FileLenMissing": FileFunctions.FileLen(f + "/none"); break;
                    case "FileLenInMissingFolder": FileFunctions.FileLen(f + "/none/x"); break;
                    case "FileDateTimeMissing": FileFunctions.FileDateTime(f + "/none"); break;
                    case "GetAttrMissing": Interaction.GetAttr(f + "/none"); break;
                    case "SetAttrMissing": FileFunctions.SetAttr(f + "/none", 1); break;
                    case "SetAttrInMissingFolder": FileFunctions.SetAttr(f + "/none/x", 1); break;
                    case "MkDirExisting": FileFunctions.MkDir(f + "/sub"); break;
                    case "MkDirInMissingFolder": FileFunctions.MkDir(f + "/none/x"); break;
                    case "RmDirNotEmpty": FileFunctions.RmDir(f); break;
                    case "RmDirMissing": FileFunctions.RmDir(f + "/none"); break;
                    case "ChDirMissing": FileFunctions.ChDir(f + "/none"); break;
                    case "ChDriveMissing": FileFunctions.ChDrive("Q"); break;
                    case "EofNotOpen": FileFunctions.EOF(9); break;
                    case "LofNumberZero": FileFunctions.LOF(0); break;
                    case "FileAttrHandle": Files.FileOpen(1, f + "/a.txt", OpenMode.Input, OpenAccess.Default, OpenShare.Default, -1); FileFunctions.FileAttr(1, 2); break;
                }
                return Variant.CreateEmpty();
            });
        }
    }

    [Fact]
    public void AMacroMakesAFolderCopiesListsAndRemovesFiles()
    {
        Assert.Equal("A.txt=7;b.txt=7;", host.Run("J9Module", "Listing", dir).ToString());
        Assert.False(Directory.Exists(dir + "/data"));
    }

    [Theory]
    [InlineData("/*", 0, "a.txt;Zeta.txt;")]                  // folders and hidden files left out
    [InlineData("/*", 16, ".;..;a.txt;sub;Zeta.txt;")]        // vbDirectory adds the folders
    [InlineData("/*", 2, ".hid;a.txt;Zeta.txt;")]             // vbHidden adds the hidden file
    [InlineData("\\", 0, "a.txt;Zeta.txt;")]                  // a trailing \ lists the folder
    [InlineData("/*.none", 0, "")]                            // nothing matches
    public void DirListsWhatMatchesAndItsAttributesThenReturnsEmpty(string pattern, int attributes, string expected)
    {
        Assert.Equal(expected, host.Run("J9Module", "DirAll", dir + pattern, attributes, false).ToString());
    }

    [Fact]
    public void DirWithoutAPathAfterTheSearchEndedRaises5()
    {
        Assert.Equal(5, MacroHost.ErrorOf(() => host.Run("J9Module", "DirAll", dir + "/*.txt", 0, true)));
        Assert.Equal(5, MacroHost.ErrorOf(() => host.Run("J9Module", "DirAll", dir + "/*.none", 0, true)));
    }

    [Fact]
    public void ChDirChangesCurDirAndWhereARelativeMkDirMakesItsFolder()
    {
        string before = Directory.GetCurrentDirectory();
        try
        {
            Assert.Equal(dir + "/sub", host.Run("J9Module", "Cd", dir + "/sub").ToString());
            Assert.Equal(dir + "/sub", Directory.GetCurrentDirectory());
            Assert.True(Directory.Exists(dir + "/sub/rel"));
        }
        finally
        {
            Directory.SetCurrentDirectory(before);
        }
    }

    [Fact]
    public void FileLenGetAttrSetAttrAndFileDateTimeDescribeRealFiles()
    {
        DateTime written = File.GetLastWriteTime(dir + "/a.txt");
        string stamp = Variant.CreateDate(written.AddTicks(-(written.Ticks % TimeSpan.TicksPerSecond))).ToString();
        Assert.Equal("8|0|16|2|1|0|" + stamp, host.Run("J9Module", "Attributes", dir).ToString());
    }

    [Fact]
    public void OpenFileFunctionsReportNumbersModesAndPositions()
    {
        Assert.Equal("1|2|256|1|one\r\n|6|8|False|32|116,119|7|8", host.Run("J9Module", "OpenFile", dir + "/a.txt").ToString());
    }

    [Theory]
    [InlineData(false, 1, 4)]   // Binary, one byte a Get: the fourth Get reads nothing
    [InlineData(false, 2, 2)]   // Binary, two bytes a Get: the second Get finds only one byte
    [InlineData(true, 4, 4)]    // Random records of a Long: the fourth Get is past the last record
    public void EofTurnsTrueOnceAGetCouldNotReadAWholeValue(bool random, int size, int gets)
    {
        File.WriteAllBytes(dir + "/g.bin", random ? new byte[12] : new byte[] { 1, 2, 3 });
        Assert.Equal(gets, host.Run("J9Module", "CountGets", dir + "/g.bin", random, size).ToInteger());
    }

    [Theory]
    [InlineData("KillMissing", 53)]
    [InlineData("KillInMissingFolder", 76)]
    [InlineData("FileCopyMissing", 53)]
    [InlineData("FileCopyIntoMissingFolder", 76)]
    [InlineData("FileLenMissing", 53)]
    [InlineData("FileLenInMissingFolder", 76)]
    [InlineData("FileDateTimeMissing", 53)]
    [InlineData("GetAttrMissing", 53)]
    [InlineData("SetAttrMissing", 53)]
    [InlineData("SetAttrInMissingFolder", 76)]
    [InlineData("MkDirExisting", 75)]
    [InlineData("MkDirInMissingFolder", 76)]
    [InlineData("RmDirNotEmpty", 75)]
    [InlineData("RmDirMissing", 76)]
    [InlineData("ChDirMissing", 76)]
    [InlineData("ChDriveMissing", 68)]
    [InlineData("EofNotOpen", 52)]
    [InlineData("LofNumberZero", 52)]
    [InlineData("FileAttrHandle", 5)]
    public void FunctionsRaiseVBAErrorNumbers(string op, int number)
    {
        Assert.Equal(number, MacroHost.ErrorOf(() => host.Run("J9Module", "Fail", op, dir)));
    }
}
