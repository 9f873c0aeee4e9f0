namespace AiSrt.Tests;

public class CliTests
{
    [Fact]
    public async Task Help_lists_the_options_and_no_file_is_an_error()
    {
        using var dir = new TempDir();
        var help = await Cli.RunAsync(dir.Path, null, null, "--help");
        Assert.Equal(0, help.Exit);
        Assert.Contains("--target", help.Out);

        var none = await Cli.RunAsync(dir.Path, null, null);
        Assert.Equal(1, none.Exit);
        Assert.Contains("a file path is required", none.Err);
    }
}
