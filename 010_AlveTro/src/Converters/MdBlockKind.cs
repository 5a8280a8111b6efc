/*
 * Lists five block kinds, with Paragraph as the zero default.
 */
namespace AlveTro.Converters;

public enum MdBlockKind { Paragraph, Heading, Bullet, Numbered, Code }
