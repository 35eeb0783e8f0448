using Priritro.Core.Editor;

namespace Priritro.Core.Tests.Editor;

public class SyntaxTests
{
    [Fact]
    public void DetectsTheLanguageFromNamePathAndFirstLine()
    {
        Assert.Equal("nginx", EditorSyntax.Detect("site.conf", "/etc/nginx/conf.d/site.conf", ""));
        Assert.Equal("ini", EditorSyntax.Detect("my.CNF", "/etc/mysql/my.CNF", ""));
        Assert.Equal("python", EditorSyntax.Detect("deploy", "/usr/local/bin/deploy", "#!/usr/bin/env python3"));
        Assert.Equal("shell", EditorSyntax.Detect("run", "/opt/run", EditorSyntax.FirstLine("#!/bin/bash\necho hi")));
        Assert.Equal("text", EditorSyntax.Detect("notes", "/tmp/notes", "hello"));
        Assert.Equal("", EditorSyntax.Extension(".bashrc"));
    }

    [Fact]
    public void TokensNeverRecolourCommentsOrStrings()
    {
        const string text = "server { # listen 80\n  root \"/srv/$host\";\n  listen 8080;\n}";
        var tokens = SyntaxHighlighter.Tokens(text, EditorSyntax.Language("nginx"));

        string Of(TokenKind kind) => string.Join("|", tokens.Where(t => t.Kind == kind).Select(t => text.Substring(t.Start, t.Length)));
        Assert.Equal("# listen 80", Of(TokenKind.Comment));
        Assert.Equal("\"/srv/$host\"", Of(TokenKind.String));
        Assert.Equal("$host", Of(TokenKind.Variable));
        Assert.Equal("server|root|listen", Of(TokenKind.Keyword));
        Assert.Equal("8080", Of(TokenKind.Number));
        Assert.Empty(SyntaxHighlighter.Tokens(text, EditorSyntax.Language("unknown")));
    }
}
