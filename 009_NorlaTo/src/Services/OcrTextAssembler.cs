using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NorlaTo.Services;

/// <summary>Rebuilds OCR text, joining links and identifiers that were wrapped or split by spaces.</summary>
/// <remarks>
/// The corrected transcription supplies the lines. Each line takes the text of the literal
/// line whose box overlaps it most. Link lines are then repaired in two ways. Spaces inside
/// a link are removed where the next word continues it. A line break is joined where the
/// next line carries the rest of the link.
/// </remarks>
public static partial class OcrTextAssembler {
    private const double UlpOfOne = 2.220446049250313e-16;
    private const string UrlCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~:/?#[]@!$&'()*+,;=%";
    private const string HostCharacters = "abcdefghijklmnopqrstuvwxyz0123456789-";

    public readonly record struct Box {
        private Box(double x, double y, double width, double height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }

        public double MinX => X;
        public double MaxX => X + Width;
        public double MinY => Y;
        public double MaxY => Y + Height;
        public double MidY => Y + Height / 2;

        /// <summary>
        /// Edges are measured from anywhere, so a box given back to front is still a box.
        /// A width that came out negative would say nothing overlaps anything.
        /// </summary>
        public static Box FromEdges(double minX, double minY, double maxX, double maxY) =>
            new(Math.Min(minX, maxX), Math.Min(minY, maxY), Math.Abs(maxX - minX), Math.Abs(maxY - minY));

        /// <summary>
        /// Normalises pixel edges whose coordinates grow downward, flipped so that they grow upward.
        /// </summary>
        public static Box FromPixels(double left, double top, double right, double bottom, double imageWidth, double imageHeight) =>
            FromEdges(left / imageWidth, 1 - bottom / imageHeight, right / imageWidth, 1 - top / imageHeight);
    }

    public sealed record Line(string Text, Box Box);

    /// <param name="Text">The rebuilt transcription, newlines where the screen really had them.</param>
    /// <param name="JoinedLinkBreaks">The number of line breaks that were joined.</param>
    /// <param name="IsSingleLink">The whole transcription is one URL and nothing else.</param>
    public sealed record Result(string Text, int JoinedLinkBreaks, bool IsSingleLink) {
        public static Result Empty { get; } = new(string.Empty, 0, false);
    }

    /// <summary>How links and line breaks are repaired.</summary>
    public readonly record struct Options {
        /// <summary>
        /// Removes OCR spaces inside a link where the following word continues it.
        /// </summary>
        public bool JoinSpacesInsideLinks { get; init; }

        /// <summary>
        /// Joins words across line breaks that the renderer wrapped inside a link or an identifier.
        /// </summary>
        public bool AndroidLineBreaks { get; init; }

        public static Options Android { get; } = new() {
            JoinSpacesInsideLinks = true,
            AndroidLineBreaks = true,
        };
    }

    /// <summary>
    /// Lines come from the corrected reading when it has any; an empty corrected list falls back to
    /// the literal lines unchanged. Both lists empty gives Result.Empty.
    /// </summary>
    public static Result Assemble(IReadOnlyList<Line> corrected, IReadOnlyList<Line> literal, Options options = default) {
        var lines = corrected.Count == 0 ? literal : corrected;
        if (lines.Count == 0)
            return Result.Empty;

        // Each corrected line keeps its own box but takes the text of the literal line overlapping
        // it by at least half; with no such match it keeps its corrected text.
        var text = new string[lines.Count];
        for (var i = 0; i < lines.Count; i++)
            text[i] = corrected.Count == 0
                ? literal[i].Text
                : BestMatch(corrected[i], literal) is { } match ? match.Text : corrected[i].Text;

        var rebuilt = new Line[lines.Count];
        for (var i = 0; i < lines.Count; i++)
            rebuilt[i] = new Line(text[i], lines[i].Box);

        var plan = LinkPlan(rebuilt, options);
        var sb = new StringBuilder();
        for (var i = 0; i < lines.Count; i++) {
            // Only lines the plan marks as part of a link take the repaired text; every other line
            // is emitted with its matched text, so space joining never touches prose.
            sb.Append(plan.LinkLines.Contains(i) ? plan.Texts[i] : rebuilt[i].Text);
            // A joined break emits nothing between the two lines, so the link's halves meet with
            // no separator.
            if (i < lines.Count - 1 && !plan.JoinsNext[i])
                sb.Append('\n');
        }

        var joins = sb.ToString();
        var trimmed = joins.Trim();
        // One link means the trimmed text has no whitespace left and the whole of it is its own
        // trailing link. An empty or all-space text is never a link.
        var single = trimmed.Length > 0
            && !trimmed.Any(char.IsWhiteSpace)
            && TrailingLink(trimmed) == trimmed;
        // The count is the number of true entries in JoinsNext, one per break removed.
        return new Result(joins, plan.JoinsNext.Count(joins => joins), single);
    }

    internal sealed record Plan(bool[] JoinsNext, HashSet<int> LinkLines, string[] Texts);

    /// <summary>
    /// Walks the lines top to bottom, carrying the link text that ends each line into the next, so
    /// a link wrapped across three lines can join both breaks.
    /// </summary>
    internal static Plan LinkPlan(IReadOnlyList<Line> lines, Options options = default) {
        var joins = new bool[lines.Count];
        var linkLines = new HashSet<int>();
        var texts = new string[lines.Count];
        var tail = string.Empty;
        for (var i = 0; i < lines.Count; i++) {
            var text = lines[i].Text;
            if (options.JoinSpacesInsideLinks) {
                // The prefix is offered only when the previous break was joined, so a link's start
                // is carried across one break at a time.
                var previousIsLink = i > 0 && joins[i - 1];
                var nextLine = Array.Empty<string>();
                // The next line's words serve as lookahead for weak identifier pieces only when
                // that line sits below this one and this one fills its column, the same signs a
                // wrapped line shows.
                if (options.AndroidLineBreaks && i + 1 < lines.Count
                                              && IsBelow(lines[i + 1], lines[i])
                                              && IsFull(lines[i], lines, 1))
                    nextLine = Words(lines[i + 1].Text);
                text = RejoinSpacesInsideLinks(text, previousIsLink ? tail : null, nextLine);
            }

            texts[i] = text;
            // The tail is what the next line may continue: the last word when the line has a
            // space, otherwise the whole line appended to what was carried.
            var lastSpace = LastIndexOfSpace(text);
            if (lastSpace >= 0) {
                tail = text[(lastSpace + 1)..];
            }
            else {
                tail += text;
                // The tail is capped at 512 UTF-8 bytes by keeping its first 160 and last 256
                // characters; checks on the tail read its start (scheme, host) and its end, so the
                // middle can go. For example, a 600-character unbroken tail becomes 416
                // characters.
                if (Encoding.UTF8.GetByteCount(tail) > 512)
                    tail = string.Concat(tail.AsSpan(0, Math.Min(160, tail.Length)),
                                         tail.AsSpan(Math.Max(0, tail.Length - 256)));
            }

            if (ContainsLinkStart(text))
                linkLines.Add(i);
            // The last line has no next line to join.
            if (i == lines.Count - 1)
                break;

            // The joins are judged on the repaired text so spaces already removed inside the link
            // count toward its tail.
            if (ContinuesLink(tail, lines[i + 1].Text, new Line(text, lines[i].Box), lines[i + 1], lines, options)) {
                joins[i] = true;
                linkLines.Add(i);
                linkLines.Add(i + 1);
            }
            else {
                // A break that is not joined drops the carried tail, so a later line never
                // continues a link from two lines up.
                tail = string.Empty;
            }
        }

        return new Plan(joins, linkLines, texts);
    }

    /// <summary>Removes OCR spaces inside a link only where the following word continues it.</summary>
    internal static string RejoinSpacesInsideLinks(string text, string? prefix, IReadOnlyList<string>? lookahead = null) {
        // A line with no whitespace has nothing to rejoin.
        if (LastIndexOfSpace(text) < 0)
            return text;

        var leading = new List<string>();
        var pieces = new List<string>();
        // Splits the text into pieces, each with the whitespace that led it, so a piece that is
        // not joined can be written back with its original spacing.
        for (var i = 0; i < text.Length;) {
            var pieceStart = i;
            while (i < text.Length && char.IsWhiteSpace(text[i]))
                i++;
            var pieceEnd = i;
            while (pieceEnd < text.Length && !char.IsWhiteSpace(text[pieceEnd]))
                pieceEnd++;
            leading.Add(text[pieceStart..i]);
            pieces.Add(text[i..pieceEnd]);
            i = pieceEnd;
        }

        // Trailing whitespace leaves an empty last piece, which takes no part in the identifier runs.
        var joinPieces = pieces[^1].Length == 0
            ? pieces.GetRange(0, pieces.Count - 1)
            : new List<string>(pieces);
        if (lookahead is not null)
            joinPieces.AddRange(lookahead);
        // Lookahead words are appended after the line's own pieces so a weak last piece can be
        // proven by a strong word on the next line.
        var weakRuns = IdentifierPieceRuns(joinPieces);
        var result = new StringBuilder(text.Length);
        result.Append(leading[0]).Append(pieces[0]);
        // The first piece is read after the carried prefix, so a link begun on the previous line
        // still counts as the link here.
        var carriedText = (prefix ?? string.Empty) + pieces[0];
        var link = TrailingLink(carriedText);
        for (var i = 1; i < pieces.Count; i++) {
            var piece = pieces[i];
            if (piece.Length == 0) {
                result.Append(leading[i]);
                continue;
            }

            var piecesContinue = i + 1 < pieces.Count && pieces[i + 1].Length > 0;
            var nextIsWeakIdentifier = i + 1 < weakRuns.Length && weakRuns[i + 1];
            // A piece starting with a colon after a bare "http", "https" or "ftp" begins a link
            // even though the scheme alone is not a link yet.
            var beginsColonLink = link is null
                && piece.StartsWith(':')
                && carriedText.ToLowerInvariant() is "http" or "https" or "ftp";
            var currentLink = link ?? (beginsColonLink ? carriedText : null);
            if (currentLink is not null
                && ContinuesLinkOnSameLine(currentLink, piece,
                                           piecesContinue ? pieces[i + 1] : null, nextIsWeakIdentifier)) {
                // A continued piece is written without its leading whitespace, which is what
                // removes the OCR space.
                result.Append(piece);
                var extended = currentLink + piece;
                // Same 512-byte cap as the carried tail, keeping the first 160 and last 256
                // characters.
                if (Encoding.UTF8.GetByteCount(extended) > 512)
                    extended = string.Concat(extended.AsSpan(0, Math.Min(160, extended.Length)),
                                             extended.AsSpan(Math.Max(0, extended.Length - 256)));
                link = extended;
                carriedText = extended;
            }
            else {
                // A piece that does not continue starts over: its own trailing link, if any,
                // becomes the carried link.
                result.Append(leading[i]).Append(piece);
                link = TrailingLink(piece);
                carriedText = piece;
            }
        }

        return result.ToString();
    }

    internal static bool ContinuesLinkOnSameLine(string link, string head, string? next, bool nextIsPiece) {
        // A piece of only dots, slashes and colons cannot prove the link goes on by itself, so it
        // is judged together with the word after it. With no following word, or another such
        // piece, it is not joined.
        if (head.Length > 0 && IsOnlyDotsSlashesAndColons(head)) {
            if (next is null || IsOnlyDotsSlashesAndColons(next))
                return false;
            return ContinuesLinkOnSameLine(link + head, next, null, false);
        }

        if (StartsNewLink(head) && !(link.ToLowerInvariant() is "http://" or "https://" or "ftp://"
                                     && head.ToLowerInvariant().StartsWith("www.", StringComparison.Ordinal))) {
            return false;
        }

        // The head must start with a URL character, contain a letter or digit, and not be a list
        // marker like "2." or "iv)".
        if (head.Length == 0 || !UrlCharacters.Contains(head[0]) || !head.Any(IsLetterOrNumber) || IsListMarker(head))
            return false;
        if (head.StartsWith('#') && !IsLinkContinuation(head))
            return false;

        var kind = new HeadKind(head);
        var end = LinkEnd.Of(link);
        switch (end.Kind) {
            case LinkEndKind.Incomplete:
                return true;
            case LinkEndKind.Connector:
                // After a slash, a plain word joins only if it looks like a link or is a strong
                // identifier piece, since prose often follows a link ending in "/". Other
                // connectors always join.
                return end.Character != '/' || kind.IsLinkLike || PieceStrengthOf(head) == PieceStrength.Strong;
            case LinkEndKind.Ambiguous:
                switch (end.Character) {
                    case '.':
                        // Proven by a file extension, or by a number after an identifier piece.
                        if (StartsWithFileExtension(head))
                            return true;
                        return head.All(char.IsNumber) &&
                               LooksLikeIdentifierPiece(LastPiece(link[..^1]));
                    case ':':
                        return head.StartsWith("//", StringComparison.Ordinal) || char.IsNumber(head[0]);
                    case '?':
                        return kind.StartsWithContinuation || head.Contains('=') || head.Contains('&');
                }
                return false;
            default: {
                // A link that is a bare complete host joins only a word that lengthens its
                // top-level domain or begins with a URL separator.
                var completeHost = CompleteHostTopLevelDomain(link);
                if (completeHost is not null)
                    return ExtendsTopLevelDomain(completeHost, head) || kind.StartsWithContinuation;
                if (kind.StartsWithContinuation)
                    return true;
                // After a query separator, a word that starts a parameter continues the link.
                var index = link.AsSpan().LastIndexOfAny("/=?&#");
                if (index >= 0 && link[index] is '?' or '&' && ParameterStartPattern().IsMatch(head))
                    return true;
                return ContinuesIdentifier(LastPiece(link), head, next, nextIsPiece);
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="head"/> is the rest of the same broken displayed identifier.
    /// </summary>
    internal static bool ContinuesIdentifier(string piece, string head, string? next, bool nextIsPiece) {
        var strength = PieceStrengthOf(head);
        if (strength == PieceStrength.None)
            return false;

        var singleIdentifierCharacter = piece.Length == 1 && IsLetterOrNumber(piece[0]);
        // A single letter or digit can start an identifier only when the following word is strong.
        if (!LooksLikeIdentifierPiece(piece) && !(singleIdentifierCharacter && strength == PieceStrength.Strong))
            return false;

        if (strength == PieceStrength.Strong)
            return true;

        var core = IdentifierCore(head);
        // An all-digit weak word joins a piece ending in digits when it has two or more digits;
        // otherwise it needs a proven word after it.
        if (core.All(char.IsNumber)) {
            var previous = piece.Split(IdentifierSeparators, StringSplitOptions.RemoveEmptyEntries);
            var previousEnd = previous.Length > 0 ? previous[^1] : string.Empty;
            if (core.Length > 1 && previousEnd.Length > 0 && previousEnd.All(char.IsNumber))
                return true;
            return nextIsPiece;
        }

        // With no word after, a weak word of two or more characters joins on its own; otherwise it
        // needs the word after to be proven.
        return next is null ? core.Length > 1 || nextIsPiece : nextIsPiece;
    }

    /// <summary>Contextual strength for one word in a displayed identifier.</summary>
    internal enum PieceStrength {
        None,
        Weak,
        Strong,
    }

    /// <summary>Evidence that a word belongs to a displayed identifier.</summary>
    /// <remarks>
    /// <para>Six or more digits, a query assignment, a decimal suffix, or an identifier piece of
    /// at least four characters are strong evidence. Shorter pieces are weak evidence: a neighbouring
    /// strong piece may pull them after it.</para>
    /// </remarks>
    internal static PieceStrength PieceStrengthOf(string word) {
        var core = LeadingLettersAndNumbers(StripIdentifierSeparator(word));
        if (core.Length == 0)
            return PieceStrength.None;

        // What follows the core decides: "&x=" or "?x=" and ".123" are strong, a lone "." or "?"
        // is judged on the core, anything else ends the identifier.
        var suffix = StripIdentifierSeparator(word)[core.Length..];
        if (suffix.Length > 0 && suffix[0] is '&' or '?' && suffix.Contains('='))
            return PieceStrength.Strong;
        if (suffix.Length > 1 && suffix[0] == '.' && suffix[1..].All(char.IsNumber))
            return PieceStrength.Strong;
        if (suffix.Length > 0 && suffix is not "." and not "?")
            return PieceStrength.None;

        if (core.All(char.IsNumber)) {
            // Five or fewer digits are weak; six or more are strong, so "12345" is weak and
            // "123456" is strong.
            return core.Length < 6 ? PieceStrength.Weak : PieceStrength.Strong;
        }

        if (core.Length == 1)
            return PieceStrength.Weak;
        // Camel-case words are read as words, not identifier pieces.
        if (!LooksLikeIdentifierPiece(core) || IsCamelCaseWord(core))
            return PieceStrength.None;

        return core.Length < 4 ? PieceStrength.Weak : PieceStrength.Strong;
    }

    internal static string IdentifierCore(string word) =>
        LeadingLettersAndNumbers(StripIdentifierSeparator(word));

    /// <summary>
    /// One proof per following word. Weak identifier stems borrow confidence from a proven
    /// identifier behind them; strong pieces prove themselves.
    /// </summary>
    internal static bool[] IdentifierPieceRuns(IReadOnlyList<string> words) {
        // Runs from the end so each weak word can look at whether the word after it is already
        // proven.
        var proven = new bool[words.Count];
        for (var index = words.Count - 1; index >= 0; index--) {
            var strength = PieceStrengthOf(words[index]);
            proven[index] = strength switch {
                PieceStrength.Strong => true,
                PieceStrength.Weak => index + 1 < words.Count && proven[index + 1],
                _ => false,
            };
        }

        return proven;
    }

    /// <summary>The text after the last URL separator of a link.</summary>
    internal static string LastPiece(string link) {
        // The dot and colon count as separators too, so "example.com" gives "com".
        var separator = link.AsSpan().LastIndexOfAny("/=?&#.:");
        return separator < 0 ? link : link[(separator + 1)..];
    }

    internal static bool LooksLikeIdentifierPiece(string word) {
        var pieces = word.Split(IdentifierSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (pieces.Length == 0 || !pieces.All(part => part.All(IsLetterOrNumber)))
            return false;
        var core = string.Concat(pieces);
        if (core.Length < 2)
            return false;

        var hasLetter = core.Any(char.IsLetter);
        var hasNumber = core.Any(char.IsNumber);
        if (hasLetter && hasNumber)
            return true;
        // Digits alone are an identifier piece.
        if (!hasLetter)
            return true;

        // Letters alone count only when a part mixes case without being title case.
        return pieces.Any(part => part.Any(char.IsUpper) && part.Any(char.IsLower)
                                  && !TitleCasePattern().IsMatch(part));
    }

    /// <summary>Camel-cased words, which only a space ever separates left-right.</summary>
    internal static bool IsCamelCaseWord(string word) => CamelCaseWordPattern().IsMatch(word);

    /// <summary>Drops one leading hyphen or underscore.</summary>
    private static string StripIdentifierSeparator(string word) =>
        word.Length > 0 && word[0] is '-' or '_' ? word[1..] : word;

    /// <summary>
    /// Whether the link that ends <paramref name="before"/> continues on the next line.
    /// </summary>
    internal static bool ContinuesLink(string before, string after, Line line, Line next,
                                       IReadOnlyList<Line> all, Options options = default) {
        if (TrailingLink(before) is not { } carried) {
            // A bare domain ending a full line can still take a path set beneath it.
            if (LastToken(before) is { } last && IsBareDomain(last)
                && FirstToken(after) is { } path && path.StartsWith('/')
                && IsBelow(next, line) && !StartsNewLink(path))
                return IsLinkContinuation(path) && IsFull(line, all, 1);
            return false;
        }

        var firstToken = FirstToken(after);
        if (firstToken is null || !IsBelow(next, line))
            return false;

        var rest = Rest(after);
        // A first word of only dots, slashes and colons is judged with the word after it, as on
        // one line.
        if (options.JoinSpacesInsideLinks && IsOnlyDotsSlashesAndColons(firstToken))
            return ContinuesLinkOnSameLine(carried, firstToken, FirstToken(rest), false);

        if (StartsNewLink(firstToken)
            && !(carried.ToLowerInvariant() is "http://" or "https://" or "ftp://"
                 && firstToken.ToLowerInvariant().StartsWith("www.", StringComparison.Ordinal))) {
            return false;
        }
        if (!UrlCharacters.Contains(firstToken[0]) || !firstToken.Any(IsLetterOrNumber) || IsListMarker(firstToken))
            return false;

        var kind = new HeadKind(firstToken);
        var end = LinkEnd.Of(carried);
        switch (end.Kind) {
            case LinkEndKind.Incomplete:
                return true;
            case LinkEndKind.Connector:
                // After a slash, the next line joins unless it opens a sentence.
                return end.Character != '/' || !kind.StartsProse(rest.Length > 0);
            case LinkEndKind.Ambiguous:
                switch (end.Character) {
                    case '.':
                        // Only when the line reaches its column's right edge.
                        if (!IsFull(line, all, 2))
                            return false;
                        if (StartsWithFileExtension(firstToken))
                            return true;
                        return firstToken.All(char.IsNumber);
                    case ':':
                        return firstToken.StartsWith("//", StringComparison.Ordinal) || char.IsNumber(firstToken[0]);
                    case '?':
                        return kind.StartsWithContinuation || firstToken.Contains('=') || firstToken.Contains('&');
                }
                return false;
            default: {
                // A next line beginning with a URL mark and reading as a continuation always joins
                // under the Android option.
                if (options.AndroidLineBreaks && "/.?-_=&#%~".Contains(firstToken[0]) && IsLinkContinuation(firstToken))
                    return true;
                var host = CompleteHostTopLevelDomain(carried);
                if (host is not null) {
                    if (ExtendsTopLevelDomain(host, firstToken))
                        return IsFull(line, all, 2);
                    if (!"/:?#".Contains(firstToken[0]))
                        return false;
                }
                // The check for break opportunities uses the carried link when the line ends with
                // it, else the line's last word.
                var trailing = line.Text.EndsWith(carried, StringComparison.Ordinal)
                    ? carried
                    : LastToken(line.Text) ?? line.Text;
                // A renderer without a slash, hyphen or question mark to break at wraps only when
                // the line is full; a common or title-case plain word then reads as prose and does
                // not join.
                if (!HasBreakOpportunity(trailing))
                    return IsFull(line, all, 2)
                           && (kind.Shape != HeadShape.Word || (!kind.IsCommon && !kind.IsTitleCase));
                if (!IsFull(line, all, 1))
                    return false;
                if (IsLinkContinuation(firstToken))
                    return true;
                if (!options.AndroidLineBreaks)
                    return false;
                var words = Words(rest);
                var runs = IdentifierPieceRuns(words.Prepend(firstToken).ToArray());
                return ContinuesIdentifier(LastPiece(carried), firstToken,
                                           words.Length != 0 ? words[0] : null,
                                           runs.Length > 1 && runs[1]);
            }
        }
    }

    /// <summary>
    /// The text after the first word, without the inline spaces around it.
    /// </summary>
    private static string Rest(string after) {
        var start = 0;
        while (start < after.Length && !char.IsWhiteSpace(after[start]))
            start++;
        while (start < after.Length && IsInlineSpace(after[start]))
            start++;

        var end = after.Length;
        while (end > start && IsInlineSpace(after[end - 1]))
            end--;
        return after[start..end];
    }

    /// <summary>
    /// The part of the last word that is a link already, once whatever opens it is set
    /// aside.
    /// </summary>
    /// <remarks>
    /// A scheme, a <c>www.</c> prefix, or a bare domain followed by a path.
    /// </remarks>
    internal static string? TrailingLink(string text) {
        if (LastToken(text) is not { } word)
            return null;
        var scheme = -1;
        foreach (var candidate in Schemes)
            scheme = Math.Max(scheme, word.LastIndexOf(candidate, StringComparison.OrdinalIgnoreCase));
        if (scheme >= 0)
            return word[scheme..];

        var trimmed = word.TrimStart(OpeningPunctuation);
        if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            return trimmed;
        var slash = trimmed.IndexOf('/');
        return slash >= 0 && IsBareDomain(trimmed[..slash]) ? trimmed : null;
    }

    internal static bool StartsNewLink(string word) {
        var lowercased = word.ToLowerInvariant();
        return lowercased.Contains("://")
               || lowercased.StartsWith("www.", StringComparison.Ordinal)
               || lowercased.StartsWith("http:", StringComparison.Ordinal)
               || lowercased.StartsWith("https:", StringComparison.Ordinal);
    }

    /// <summary>Whether any word of the text is a link.</summary>
    internal static bool ContainsLinkStart(string text) {
        var index = 0;
        while (index < text.Length) {
            while (index < text.Length && char.IsWhiteSpace(text[index]))
                index++;
            var tokenStart = index;
            while (index < text.Length && !char.IsWhiteSpace(text[index]))
                index++;
            if (index > tokenStart && TrailingLink(text[tokenStart..index]) is not null)
                return true;
        }

        return false;
    }

    /// <summary>Whether a word starts with a known file extension.</summary>
    internal static bool StartsWithFileExtension(string word) {
        var letters = LeadingLowercaseLetters(word);
        // The extension must be lowercase and followed by nothing, a URL separator, or only
        // sentence punctuation, so "html)" counts and "htmlx" does not.
        if (!FileExtensions.Contains(word[..letters]))
            return false;

        var boundary = word.AsSpan(letters);
        return boundary.IsEmpty || "?#/&".Contains(boundary[0])
            || boundary.IndexOfAnyExcept(".,;:!)") < 0;
    }

    /// <summary>The usual list and option markers, numbered, lettered, or roman numeral.</summary>
    internal static bool IsListMarker(string word) => ListMarkerPattern().IsMatch(word);

    /// <summary>
    /// Continuations that read without a space in between, which is how they were
    /// printed.
    /// </summary>
    internal static bool IsLinkContinuation(string head) {
        if (head.Length < 2)
            return false;
        // A URL mark after the first character shows the word was printed as part of a link.
        if (head.AsSpan(1).IndexOfAny("/?=&%_") >= 0)
            return true;
        // A hyphen or dot between letters or digits.
        for (var i = 1; i < head.Length - 1; i++)
            if (head[i] is '-' or '.' && IsLetterOrNumber(head[i - 1]) && IsLetterOrNumber(head[i + 1]))
                return true;
        return LooksLikeIdentifier(head);
    }

    /// <summary>
    /// Whether a word is a display identifier rather than prose.
    /// </summary>
    internal static bool LooksLikeIdentifier(string word) {
        var hasLetter = word.Any(char.IsLetter);
        var hasNumber = word.Any(char.IsNumber);
        // Mixed letters and digits need four characters; otherwise three case changes in six or
        // more characters, such as "aBcDeF".
        if (hasLetter && hasNumber && word.Length >= 4)
            return true;

        var boundaries = 0;
        bool? previousUpper = null;
        foreach (var character in word) {
            if (!char.IsLetter(character))
                continue;
            var upper = char.IsUpper(character);
            if (previousUpper is { } previous && previous != upper)
                boundaries++;
            previousUpper = upper;
        }

        return boundaries >= 3 && word.Length >= 6;
    }

    /// <summary>
    /// The top-level domain a carried link ends at, when the tail is nothing but that host and no
    /// part of it has been cut.
    /// </summary>
    internal static string? CompleteHostTopLevelDomain(string link) {
        var host = AfterScheme(link);
        // Any path, query, fragment, port or user part means the host is no longer just a host.
        if (host.Length == 0 || host.AsSpan().IndexOfAny("/?#:@") >= 0)
            return null;
        var lowered = host.ToLowerInvariant();
        if (!IsBareDomain(lowered))
            return null;
        return lowered[(lowered.LastIndexOf('.') + 1)..];
    }

    /// <summary>
    /// Whether <paramref name="head"/> is the rest of a top-level domain that begins with
    /// <paramref name="tld"/>.
    /// </summary>
    internal static bool ExtendsTopLevelDomain(string tld, string head) {
        var letters = LeadingLowercaseLetters(head);
        if (letters == 0 || !TopLevelDomains.Contains(tld + head[..letters]))
            return false;
        // The extension must end the word or be followed by a path, port, query or fragment mark,
        // so "co" with "m/x" gives "com".
        return letters == head.Length || "/:?#".Contains(head[letters]);
    }

    internal static bool IsBareDomain(string text) {
        var parts = text.ToLowerInvariant().Split('.');
        if (parts.Length < 2 || !TopLevelDomains.Contains(parts[^1]))
            return false;
        foreach (var part in parts)
            if (part.Length == 0 || part.AsSpan().IndexOfAnyExcept(HostCharacters) >= 0)
                return false;
        return true;
    }

    private static string AfterScheme(string link) {
        var index = link.IndexOf("://", StringComparison.Ordinal);
        return index < 0 ? link : link[(index + 3)..];
    }

    internal static bool IsBelow(Line next, Line line) {
        var overlap = Math.Min(line.Box.MaxY, next.Box.MaxY) - Math.Max(line.Box.MinY, next.Box.MinY);
        var shortest = Math.Min(line.Box.Height, next.Box.Height);
        var fromLeft = Math.Min(line.Box.MaxX, next.Box.MaxX) - Math.Max(line.Box.MinX, next.Box.MinX);
        // The next line sits below when the two boxes share less than half the shorter height, its
        // middle is lower, and the boxes overlap horizontally. Coordinates grow upward, so lower
        // means a smaller middle.
        return !(shortest > 0 && overlap > shortest * 0.5)
               && next.Box.MidY < line.Box.MidY
               && fromLeft > 0;
    }

    /// <summary>
    /// Whether <paramref name="line"/> reaches the right edge of the lines in its column,
    /// within <paramref name="withinCharacters"/> characters.
    /// </summary>
    internal static bool IsFull(Line line, IReadOnlyList<Line> lines, double withinCharacters) {
        var right = line.Box.MaxX;
        foreach (var other in lines) {
            // Lines sharing at least half the narrower width are taken as one column; its right
            // edge is the furthest of them.
            var shared = Math.Min(line.Box.MaxX, other.Box.MaxX) - Math.Max(line.Box.MinX, other.Box.MinX);
            if (Math.Min(line.Box.Width, other.Box.Width) > 0
                && shared >= Math.Min(line.Box.Width, other.Box.Width) * 0.5)
                right = Math.Max(right, other.Box.MaxX);
        }

        // One character's width is estimated from this line's box and text; the tolerance never
        // drops below 0.005 of the image width.
        var width = line.Box.Width / Math.Max(1, line.Text.Length);
        return right - line.Box.MaxX <= Math.Max(width * withinCharacters, 0.005);
    }

    /// <summary>
    /// Where a line of links can be taken to end: a slash, hyphen or question mark before
    /// the last character, but never a dot.
    /// </summary>
    internal static bool HasBreakOpportunity(string piece) =>
        piece.Length > 1 && piece.AsSpan(0, piece.Length - 1).IndexOfAny("/-?") >= 0;

    internal static string? LastToken(string text) {
        var end = text.Length - 1;
        while (end >= 0 && char.IsWhiteSpace(text[end]))
            end--;
        if (end < 0)
            return null;
        var start = end;
        while (start > 0 && !char.IsWhiteSpace(text[start - 1]))
            start--;
        return text[start..(end + 1)];
    }

    internal static string? FirstToken(string text) {
        var start = 0;
        while (start < text.Length && char.IsWhiteSpace(text[start]))
            start++;
        if (start == text.Length)
            return null;
        var end = start;
        while (end < text.Length && !char.IsWhiteSpace(text[end]))
            end++;
        return text[start..end];
    }

    internal static string[] Words(string text) {
        var words = new List<string>();
        var index = 0;
        while (index < text.Length) {
            while (index < text.Length && char.IsWhiteSpace(text[index]))
                index++;
            var start = index;
            while (index < text.Length && !char.IsWhiteSpace(text[index]))
                index++;
            if (index > start)
                words.Add(text[start..index]);
        }

        return words.ToArray();
    }

    private static int LastIndexOfSpace(string text) {
        for (var i = text.Length - 1; i >= 0; i--)
            if (char.IsWhiteSpace(text[i]))
                return i;
        return -1;
    }

    /// <summary>The literal line whose box overlaps this one most, if they overlap by at least half.</summary>
    internal static Line? BestMatch(Line line, IReadOnlyList<Line> candidates) {
        Line? best = null;
        var bestOverlap = 0.0;
        foreach (var candidate in candidates) {
            var sharedWidth = Math.Min(line.Box.MaxX, candidate.Box.MaxX) - Math.Max(line.Box.MinX, candidate.Box.MinX);
            var sharedHeight = Math.Min(line.Box.MaxY, candidate.Box.MaxY) - Math.Max(line.Box.MinY, candidate.Box.MinY);
            if (sharedWidth <= 0 || sharedHeight <= 0)
                continue;
            var union = (Math.Max(line.Box.MaxX, candidate.Box.MaxX) - Math.Min(line.Box.MinX, candidate.Box.MinX))
                        * (Math.Max(line.Box.MaxY, candidate.Box.MaxY) - Math.Min(line.Box.MinY, candidate.Box.MinY));
            // The union is clamped to one unit in the last place so two degenerate boxes never
            // divide by zero.
            var overlap = sharedWidth * sharedHeight / Math.Max(union, UlpOfOne);
            // Matches covering less than half of the union are ignored, so a corrected line with
            // no close literal line keeps its own text.
            if (overlap < 0.5)
                continue;
            if (best is null || overlap > bestOverlap) {
                best = candidate;
                bestOverlap = overlap;
            }
        }

        return best;
    }

    private static bool IsLetterOrNumber(char character) => char.IsLetter(character) || char.IsNumber(character);
    private static bool IsInlineSpace(char character) =>
        character is '\t' || char.GetUnicodeCategory(character) == UnicodeCategory.SpaceSeparator;
    private static bool IsAlphanumeric(UnicodeCategory category) => category is
        UnicodeCategory.LowercaseLetter or UnicodeCategory.UppercaseLetter or UnicodeCategory.TitlecaseLetter or
        UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.NonSpacingMark or
        UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or UnicodeCategory.DecimalDigitNumber or
        UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;

    private static int LeadingLowercaseLetters(string text) {
        var index = 0;
        while (index < text.Length && char.IsLetter(text[index]) && char.IsLower(text[index]))
            index++;
        return index;
    }

    /// <summary>What an unbroken run of characters leads with, digits included.</summary>
    private static string LeadingLettersAndNumbers(string text) {
        var end = 0;
        while (end < text.Length && IsLetterOrNumber(text[end]))
            end++;
        return text[..end];
    }

    private static bool IsOnlyDotsSlashesAndColons(string text) =>
        text.AsSpan().IndexOfAnyExcept("./:") < 0;

    [GeneratedRegex(@"^(\d{1,3}|[A-Za-z]|[ivxIVX]{1,4})[.)]$")]
    private static partial Regex ListMarkerPattern();

    [GeneratedRegex(@"[A-Za-z0-9]\.[A-Za-z0-9]{2,}")]
    private static partial Regex DottedNamePattern();

    [GeneratedRegex("^[A-Za-z]+(['’][A-Za-z]+)?$")]
    private static partial Regex WordPattern();

    [GeneratedRegex("^[A-Z][a-z]+(['’][a-z]+)?$")]
    private static partial Regex TitleCasePattern();

    [GeneratedRegex("^([a-z]+|[A-Z][a-z]+)([A-Z][a-z]+)+([A-Z]{2})?$|^[a-z]+[A-Z]{2}$")]
    private static partial Regex CamelCaseWordPattern();

    [GeneratedRegex("^[A-Za-z0-9_]+=")]
    private static partial Regex ParameterStartPattern();

    private static readonly string[] Schemes = { "https:", "http:", "ftp:" };

    /// <summary>Scheme markup a word may carry where a tail is spelled by its scheme.</summary>
    private static readonly HashSet<string> SchemeOnly = new(StringComparer.Ordinal) {
        "http:", "http:/", "http://", "https:", "https:/", "https://", "ftp:", "ftp:/", "ftp://", "www.",
    };

    private static readonly char[] OpeningPunctuation = "(<[\"'“‘".ToCharArray();
    private static readonly char[] SentencePunctuation = ".,;:!?)\"'”’]".ToCharArray();

    /// <summary>Sentence marks a host word may end with once its name is whole.</summary>
    private static readonly char[] HostTrailingPunctuation = ".,;:!?)]'\"".ToCharArray();
    private static readonly char[] IdentifierSeparators = { '-', '_' };

    /// <summary>Top-level domains a host may end with.</summary>
    private static readonly HashSet<string> TopLevelDomains = new(StringComparer.Ordinal) {
        "com", "org", "net", "edu", "gov", "mil", "int", "io", "dev", "app", "ai", "co", "ly", "me", "us", "uk",
        "ca", "au", "de", "fr", "es", "it", "nl", "be", "ch", "at", "se", "no", "fi", "dk", "pl", "cz", "ie", "pt",
        "br", "mx", "ar", "jp", "cn", "kr", "in", "ru", "eu", "nz", "za", "tv", "fm", "gg", "so", "sh", "to", "im",
        "is", "info", "biz", "xyz", "page", "site", "link", "tech", "cloud", "store", "shop", "online", "blog",
        "news", "live", "gl", "gd", "ms", "tt", "cc", "ws", "la", "pro", "one", "art", "design", "studio", "team",
        "zone", "work", "email", "today", "network", "systems", "software", "tools", "run", "new",
    };

    /// <summary>File extensions a continuation may start with.</summary>
    private static readonly HashSet<string> FileExtensions = new(StringComparer.Ordinal) {
        "html", "htm", "php", "asp", "aspx", "jsp", "cfm", "pdf", "png", "jpg", "jpeg", "gif", "svg", "webp",
        "json", "xml", "txt", "md", "csv", "zip", "js", "css", "mp4", "mov", "mp3", "wav", "doc", "docx", "xls",
        "xlsx", "ppt", "pptx", "dmg", "exe", "pkg", "ics", "rss",
    };

    /// <summary>
    /// Words common enough that one overflowing the page margin is prose, not a link
    /// split by its own markup — so it is not joined just because it fits the line.
    /// </summary>
    private static readonly HashSet<string> CommonWords = new(StringComparer.Ordinal) {
        "a", "about", "above", "across", "after", "again", "against", "all", "almost", "along", "also", "although",
        "always", "am", "among", "an", "and", "another", "any", "anyone", "anything", "anyway", "are", "around",
        "as", "asap", "ask", "at", "available", "away", "back", "be", "because", "been", "before", "being", "below",
        "best", "better", "between", "both", "but", "by", "call", "can", "can't", "cheers", "check", "click", "come",
        "could", "details", "did", "do", "does", "doesn't", "don't", "done", "down", "during", "each", "either",
        "else", "email", "enjoy", "even", "ever", "every", "everyone", "feel", "few", "find", "first", "follow",
        "for", "free", "from", "fyi", "get", "go", "going", "good", "got", "great", "had", "has", "have", "having",
        "he", "hello", "help", "her", "here", "here's", "hey", "hi", "him", "his", "hope", "how", "i", "i'd", "i'll",
        "i'm", "i've", "if", "in", "info", "into", "is", "isn't", "it", "it's", "its", "join", "just", "know", "last",
        "later", "let", "let's", "like", "link", "lol", "look", "made", "make", "many", "may", "maybe", "me",
        "meeting", "might", "more", "most", "much", "must", "my", "need", "neither", "never", "new", "next", "nice",
        "no", "nor", "not", "note", "now", "of", "off", "ok", "okay", "on", "once", "one", "only", "open", "or",
        "other", "our", "out", "over", "own", "page", "per", "please", "pls", "read", "regards", "same", "see", "send",
        "sent", "shall", "she", "should", "since", "site", "so", "some", "someone", "something", "soon", "still",
        "such", "sure", "take", "tap", "than", "thank", "thanks", "that", "that's", "the", "their", "them", "then",
        "there", "there's", "these", "they", "this", "those", "though", "through", "thx", "to", "today", "tomorrow",
        "tonight", "too", "try", "two", "under", "until", "up", "upon", "us", "use", "used", "using", "very", "via",
        "visit", "want", "was", "wasn't", "watch", "way", "we", "we'll", "we're", "well", "went", "were", "what",
        "when", "where", "whether", "which", "while", "who", "why", "will", "with", "within", "without", "won't",
        "would", "yes", "yet", "you", "you'll", "you're", "your", "yours",
    };

    internal enum HeadShape {
        /// <summary>Has a link's own marks in it.</summary>
        LinkLike,
        Word,
        /// <summary>Digits, letters, punctuation, and so on, which none of the other shapes claim.</summary>
        Other,
    }

    /// <summary>How a word should be dealt with when it is laid against the text above it.</summary>
    internal readonly struct HeadKind {
        internal HeadKind(string head) {
            // A URL separator followed by a slash, letter or digit continues a link.
            if ("/?#&=%.".Contains(head[0]) && head.Length > 1) {
                // Decoding a rune keeps a surrogate pair after the mark whole when checking its
                // category.
                Rune.DecodeFromUtf16(head.AsSpan(1), out var rune, out _);
                if (rune.Value == '/' || IsAlphanumeric(Rune.GetUnicodeCategory(rune))) {
                    Shape = HeadShape.LinkLike;
                    StartsWithContinuation = true;
                    return;
                }
            }
            if (head.AsSpan().IndexOfAny("/?=&%#_~+") >= 0 || head.Contains("://")) {
                Shape = HeadShape.LinkLike;
                return;
            }
            if (DottedNamePattern().IsMatch(head)) {
                Shape = HeadShape.LinkLike;
                return;
            }
            var endsInDigits = head.Any(char.IsLetter) && head.Any(char.IsNumber);
            if (endsInDigits && head.Length >= 4) {
                Shape = HeadShape.LinkLike;
                return;
            }

            var core = head.Trim(SentencePunctuation);
            if (core.Length > 0 && WordPattern().IsMatch(core)) {
                Shape = HeadShape.Word;
                IsCommon = CommonWords.Contains(core.ToLowerInvariant().Replace('’', '\''));
                IsTitleCase = TitleCasePattern().IsMatch(core);
                HasTrailingPunctuation = core.Length != head.Length;
            } else {
                Shape = HeadShape.Other;
            }
        }

        internal HeadShape Shape { get; }
        /// <summary>Has a link's own marks in it.</summary>
        internal bool IsLinkLike => Shape == HeadShape.LinkLike;

        /// <summary>Begins with a URL separator that continues a carried URL.</summary>
        internal bool StartsWithContinuation { get; }

        /// <summary>A common word such as "the", "it" or "please".</summary>
        internal bool IsCommon { get; }

        /// <summary>No other capital letter, so not written the way a domain is written.</summary>
        internal bool IsTitleCase { get; }
        internal bool HasTrailingPunctuation { get; }

        /// <summary>
        /// Whether the word opens a sentence: a common or title-case word followed by more
        /// text or by its own punctuation.
        /// </summary>
        internal bool StartsProse(bool followedByMoreText) =>
            Shape == HeadShape.Word && (IsCommon || IsTitleCase) && (followedByMoreText || HasTrailingPunctuation);
    }

    internal enum LinkEndKind {
        /// <summary>The link is cut before its scheme or host is whole.</summary>
        Incomplete,
        /// <summary>Never ends a URL, and does not begin prose either.</summary>
        Connector,
        /// <summary>May be text after a URL and part of one, depending on what comes next.</summary>
        Ambiguous,
        /// <summary>Ends in any other character.</summary>
        Open,
    }

    /// <summary>What a carried link is visibly ending with, which decides a continuation's weight.</summary>
    internal readonly record struct LinkEnd(LinkEndKind Kind, char Character = '\0') {
        internal static LinkEnd Of(string link) {
            // A link cut inside its own scheme, before its host.
            if (link.Length is <= 8 && SchemeOnly.Contains(link.ToLowerInvariant()))
                return new LinkEnd(LinkEndKind.Incomplete);
            var host = AfterScheme(link);
            var separator = host.AsSpan().IndexOfAny("/?#");
            if (separator < 0) {
                var authority = host.Split('@', StringSplitOptions.RemoveEmptyEntries);
                var name = (authority.Length > 0 ? authority[^1] : host).Split(':', StringSplitOptions.RemoveEmptyEntries);
                var hostName = (name.Length > 0 ? name[0] : authority.Length > 0 ? authority[^1] : host).ToLowerInvariant();
                var certified = hostName.Trim(HostTrailingPunctuation);
                // A host ending in a hyphen, or in a dot without being a full domain, is cut
                // before its name is whole.
                if (hostName.EndsWith('-') || (hostName.EndsWith('.') && certified.Length > 0 && !IsBareDomain(certified)))
                    return new LinkEnd(LinkEndKind.Incomplete);
            }

            if (link.Length == 0)
                return new LinkEnd(LinkEndKind.Incomplete);
            var mark = link[^1];
            // Marks that never end a URL are connectors; sentence marks are ambiguous; anything
            // else leaves the link open.
            return "/-_=&%+~@#".Contains(mark)
                ? new LinkEnd(LinkEndKind.Connector, mark)
                : ".?:,;!)]'\"".Contains(mark) ? new LinkEnd(LinkEndKind.Ambiguous, mark) : new LinkEnd(LinkEndKind.Open);
        }
    }
}
