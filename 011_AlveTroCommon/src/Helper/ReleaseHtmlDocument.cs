/*
 * Wraps an HTML fragment of release notes in a complete page that carries the stylesheet for
 * category headings, badges and item lists.
 */
using System;


namespace AlveTro.Common.Helper {
    public static class ReleaseHtmlDocument {
        /// <summary>
        /// Each badge class sets only its background colour; the shared pill shape and the white
        /// uppercase text come from .category-badge.
        /// </summary>
        private const string Css = @"body {
    font-family: 'Segoe UI', Tahoma, sans-serif;
    font-size: 13px;
    color: #333;
    margin: 0;
    padding: 4px 2px 16px 2px;
    background: #fff;
}
.release-category { margin-bottom: 18px; }
.release-category h3 { margin: 0 0 8px 0; }
.category-badge {
    display: inline-block;
    padding: 3px 10px;
    border-radius: 10px;
    font-size: 11px;
    font-weight: 600;
    color: #fff;
    text-transform: uppercase;
    letter-spacing: .04em;
}
.badge-new-feature   { background: #2E7D32; }
.badge-improvement   { background: #1565C0; }
.badge-bug-fix       { background: #C62828; }
.badge-architecture  { background: #6A1B9A; }
.badge-refactor      { background: #EF6C00; }
.badge-general       { background: #546E7A; }
ul.release-items { margin: 0; padding-left: 20px; }
ul.release-items li { margin-bottom: 10px; }
ul.release-items li strong { color: #222; }
ul.release-items li p {
    margin: 3px 0 0 0;
    color: #555;
    line-height: 1.45;
}";

        public static string Wrap(string fragment) {
            if (string.IsNullOrWhiteSpace(fragment)) {
                // Callers get null, not an empty page, when there is nothing to show.
                return null;
            }

            // Any text containing "<html", in any case, is taken as already complete and returned
            // as it is, so the stylesheet is never added twice.
            if (fragment.Contains("<html", StringComparison.OrdinalIgnoreCase)) {
                return fragment;
            }

            // The X-UA-Compatible meta asks Internet Explorer based renderers to use their newest
            // mode, and the utf-8 charset keeps non-ASCII text intact.
            return $@"<!DOCTYPE html>
<html>
<head>
<meta http-equiv=""X-UA-Compatible"" content=""IE=edge"">
<meta charset=""utf-8"">
<style>{Css}</style>
</head>
<body>{fragment}</body>
</html>";
        }
    }
}
