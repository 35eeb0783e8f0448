using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Priritro.Core.Terminal;

public static partial class TerminalPrompts
{
    // A line ending in a prompt colon is tested for password wording. By
    // Latin scripts the list is keyed on the diacriticless form the line is
    // folded to below, so `mot de passe` and `mot de passé` match alike.
    private static readonly string[] SecretWords =
    [
        // English
        "password", "passwd", "passphrase", "passcode",
        // French, German, Spanish/Catalan, Portuguese, Italian, Dutch,
        // Swedish, Finnish.
        "mot de passe", "phrase de passe", "mdp",
        "passwort", "kennwort", "passphrase",
        "contrasena", "contrasenya", "clave", "frase secreta", "frase d'acces", "frase de acceso",
        "senha", "palavra-passe", "palavra passe", "frase-passe",
        "parola", "parola d'ordine", "frase segreta",
        "wachtwoord", "toegangscode",
        "losenord", "losenordet", "salasana",
        // Polish, Czech, Turkish
        "haslo", "heslo", "sifre", "sifresi",
        // Cyrillic stems cover every inflection of the word
        // (пароль, пароля, паролем, парольная фраза).
        "пароль", "парол",
        // Simplified / Traditional Chinese, Japanese, Korean
        "密码", "密碼", "口令", "パスワード", "暗証番号", "비밀번호", "암호",
        // Second factors.
        "verification code", "code de verification", "code d'authentification",
        "authentication code", "authenticator", "one-time", "one time",
        "verifizierungscode", "bestatigungscode", "sicherheitscode", "einmalpasswort", "einmalcode",
        "codigo de verificacion", "codigo de seguridad", "codigo de autenticacion",
        "codigo de verificacao", "codigo de seguranca",
        "codice di verifica", "codice di sicurezza", "codice di autenticazione",
        "verificatiecode", "beveiligingscode",
        // Short forms; the short ASCII ones are matched as whole words only.
        "token", "secret", "geheim", "otp", "pin", "puk", "tan", "mfa", "2fa", "totp",
    ];

    // A shorter list for command prompts: a line carrying any of these words
    // is a question rather than a shell waiting for a command.
    private static readonly string[] CommandPromptSecretWords =
    [
        "password", "passphrase", "mot de passe", "passcode", "pin", "verification code", "otp", "token",
    ];

    // Short words only occur as whole words: `pin` inside `spin`, `mfa` inside
    // `mfat`, `mdp` inside `amdpt` are the same false positives a substring
    // match means. A letter or digit of any script beside them rules the
    // match out.
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?:pin|otp|puk|tan|mfa|2fa|totp|mdp)(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)]
    private static partial Regex ShortWord();

    // A bare `code:` at the end of the line, in any of these spellings, asks
    // for a second factor.
    [GeneratedRegex(@"(?:^|[\s(\[])(?:code|kod|codigo|codice|codigos|cod)\s*[:：]\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex CodePrompt();

    /// <summary>
    /// Only a line ending in ':' or the fullwidth '：' after trimming counts. "Postcode:" fails the
    /// code test because "code" must follow the line start, a space or a bracket.
    /// </summary>
    public static bool IsSecretPrompt(string text)
    {
        var t = text.Trim([' ', '\t', '\u00A0']);
        if (!t.EndsWith(':') && !t.EndsWith('\uFF1A')) return false;

        // Matching runs on the folded form, so SecretWords holds lowercase spellings without
        // marks.
        var folded = Fold(t);
        return folded.StartsWith("[sudo]", StringComparison.Ordinal)
               || HasSecretWord(folded)
               || CodePrompt().IsMatch(folded);
    }

    /// <summary>
    /// Detects the shell's own interactive prompt: the text a shell shows
    /// before reading a command. By Unicode category rather than ASCII only:
    /// a `ü@host:~$ ` prompt is decided the way the ASCII one is.
    /// </summary>
    public static bool LooksLikeCommandPrompt(string text)
    {
        var t = text.Trim([' ', '\t']);
        if (t.Length == 0) return false;
        // A right prompt can end in a surrogate pair (emoji); the pair is then
        // checked as one character.
        var idx = t.Length >= 2 && char.IsLowSurrogate(t[^1]) ? t.Length - 2 : t.Length - 1;
        var last = t[idx..];
        // A line ending in a word, or in `:`, `?`, `]`, `)` or `,`, is text or
        // a question rather than a prompt.
        if (char.IsLetterOrDigit(last, 0) || ":?]),：？".Contains(last[0])) return false;

        var folded = t.ToLowerInvariant();
        // Lowered but not folded. "user@host:~$ " ends in '$' and holds no listed word, so it is a
        // command prompt; "Password >" is not.
        return !CommandPromptSecretWords.Any(w => w is { Length: <= 4 } && w.All(c => c < 128)
            ? Regex.IsMatch(folded, @"(?<![\p{L}\p{N}])" + Regex.Escape(w) + @"(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)
            : folded.Contains(w, StringComparison.Ordinal));
    }

    // Lowers the line invariantly, strips the marks of decomposable letters
    // below U+0250 and maps the letters that carry no decomposition (`ł`,
    // `ı`, `ø`, `đ`, `ß`) and the typographic apostrophe to plain forms.
    private static string Fold(string text)
    {
        var normalized = text.ToLowerInvariant();
        var out_ = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            // Only characters below U+0250 are decomposed: パ and ド would split into a base and a
            // nonspacing voiced mark that is then stripped, and パスワード would no longer match.
            var decoded = ch < '\u0250'
                ? ch.ToString().Normalize(NormalizationForm.FormD)
                : ch.ToString();
            foreach (var letter in decoded)
            {
                // "Contraseña" folds to "contrasena", "Hasło" to "haslo", "Parola d’ordine" to
                // "parola d'ordine".
                if (CharUnicodeInfo.GetUnicodeCategory(letter) == UnicodeCategory.NonSpacingMark) continue;
                out_.Append(letter switch
                {
                    'ł' => 'l', 'ı' => 'i', 'ø' => 'o', 'đ' => 'd', 'ß' => 's',
                    '’' => '\'',
                    _ => letter,
                });
            }
        }
        return out_.ToString();
    }

    private static bool HasSecretWord(string folded)
    {
        foreach (var word in SecretWords)
        {
            // Short ASCII words are left to the whole-word match below.
            if (word is { Length: <= 4 } && word.All(c => c < 128)) continue;
            if (folded.Contains(word, StringComparison.Ordinal)) return true;
        }
        // "pin:" matches here, "spinner:" does not.
        return ShortWord().IsMatch(folded);
    }
}
