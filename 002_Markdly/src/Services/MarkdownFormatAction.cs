namespace Markdly.Services;

/// <summary>The formatting toolbar's and shortcuts' actions, applied by <see cref="MarkdownFormatter.Apply"/>.</summary>
public enum MarkdownFormatAction
{
    Bold,
    Italic,
    Code,
    CodeBlock,
    Link,
    Table,
    Blockquote,
    BulletList,
    NumberedList,
    TaskList,
    HorizontalRule,
    PageBreak,
    Heading1,
    Heading2,
    Heading3,
}
