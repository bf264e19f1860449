/*
 * Checks the managed interop against the native library. Each AbiLayout entry must match the size
 * and field offsets that Marshal computes for the Interop type of that name, and loading a model
 * must report through a configured log callback.
 */
using System.Runtime.InteropServices;
using TranscribeCppSharp.Interop;

namespace TranscribeCppSharp.Tests;

public class ApiTests
{
    [Fact]
    public void Every_AbiLayout_entry_matches_its_managed_struct()
    {
        foreach (var (name, size, _, fields) in AbiLayout.All)
        {
            var type = typeof(AbiStruct).Assembly.GetType("TranscribeCppSharp.Interop." + name)!;
            Assert.True(type is not null, name);
            Assert.Equal((int)size, Marshal.SizeOf(type));
            foreach (var (field, offset) in fields)
                Assert.Equal((nint)offset, Marshal.OffsetOf(type, field));
        }
    }

    [Fact]
    public void Model_load_logs_and_a_file_that_is_no_model_throws()
    {
        var messages = new List<(LogLevel, string)>();
        Log.Configure((level, message) => messages.Add((level, message)));
        try
        {
            using (var model = Model.Load(Tones.Model("asr")))
                Assert.Equal(Role.RoleAsr, model.Roles);
            var notModel = Path.GetTempFileName();
            // Path.GetTempFileName creates an empty file, and the expected message is the native
            // status text that TranscribeException carries.
            var e = Assert.Throws<TranscribeException>(() => Model.Load(notModel));
            Assert.Equal("not a model file", e.Message);
        }
        finally
        {
            // Resetting the callback in finally, even after a failed assertion, stops this lambda
            // from collecting messages from later tests.
            Log.Configure(null);
        }
        Assert.Contains(messages, m => m.Item1 == LogLevel.Info && m.Item2.Contains("stub-asr.model"));
        Assert.Contains(messages, m => m.Item1 == LogLevel.Error);
    }
}
