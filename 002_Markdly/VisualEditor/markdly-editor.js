// Markdly visual editor page: shows the document rendered, and its Markdown source while it is
// being written (click to write, leave to see it finished). Talks to the host through
// window.markdly (called by the host) and the "markdly" script message handler (page to host).
(function () {
  'use strict';
  var VERSION = '1';
  var view = document.getElementById('view');
  var source = document.getElementById('source');
  var text = '', revision = 0, readOnly = false, assetBase = '', undo = [], redo = [];

  function post(message) {
    message.version = VERSION;
    try { window.webkit.messageHandlers.markdly.postMessage(JSON.stringify(message)); } catch (e) { }
  }

  function esc(s) { return s.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;'); }

  function inline(s) {
    var codes = [];
    s = esc(s).replace(/`([^`]+)`/g, function (_, c) { codes.push(c); return '\u0000' + (codes.length - 1) + '\u0000'; });
    s = s.replace(/!\[([^\]]*)\]\(([^)\s]+)\)/g, function (_, alt, src) {
      var url = /^[a-z]+:/i.test(src) ? src : assetBase + '?path=' + encodeURIComponent(src);
      return '<img alt="' + alt + '" src="' + url + '">';
    });
    s = s.replace(/\[([^\]]+)\]\(([^)\s]+)\)/g, '<a href="$2">$1</a>');
    s = s.replace(/\*\*([^*]+)\*\*/g, '<strong>$1</strong>').replace(/__([^_]+)__/g, '<strong>$1</strong>');
    s = s.replace(/\*([^*]+)\*/g, '<em>$1</em>').replace(/~~([^~]+)~~/g, '<del>$1</del>');
    return s.replace(/\u0000(\d+)\u0000/g, function (_, i) { return '<code>' + codes[+i] + '</code>'; });
  }

  // A small block renderer: headings, fences, rules, quotes, lists, tables and paragraphs.
  function render(md) {
    var lines = md.split('\n'), out = [], i = 0;
    while (i < lines.length) {
      var line = lines[i], at = ' data-line="' + i + '"', m;
      if (/^\s*```/.test(line)) {
        var code = []; i++;
        while (i < lines.length && !/^\s*```/.test(lines[i])) code.push(lines[i++]);
        i++; out.push('<pre' + at + '><code>' + esc(code.join('\n')) + '</code></pre>'); continue;
      }
      if ((m = /^(#{1,6})\s+(.*)$/.exec(line))) { out.push('<h' + m[1].length + at + '>' + inline(m[2]) + '</h' + m[1].length + '>'); i++; continue; }
      if (/^\s*([-*_])(\s*\1){2,}\s*$/.test(line)) { out.push('<hr' + at + '>'); i++; continue; }
      if (/page-break-after:\s*always/.test(line)) { out.push('<hr class="page-break"' + at + '>'); i++; continue; }
      if (/^\s*>/.test(line)) {
        var quote = [];
        while (i < lines.length && /^\s*>/.test(lines[i])) quote.push(lines[i++].replace(/^\s*>\s?/, ''));
        out.push('<blockquote' + at + '>' + render(quote.join('\n')) + '</blockquote>'); continue;
      }
      if (/^\s*([-*+]|\d+[.)])\s+/.test(line)) {
        var ordered = /^\s*\d/.test(line), items = [];
        while (i < lines.length && /^\s*([-*+]|\d+[.)])\s+/.test(lines[i])) {
          var item = lines[i++].replace(/^\s*([-*+]|\d+[.)])\s+/, '');
          var task = /^\[( |x|X)\]\s*/.exec(item);
          items.push('<li>' + (task ? '<input type="checkbox" disabled' + (task[1] === ' ' ? '' : ' checked') + '> ' + inline(item.slice(task[0].length)) : inline(item)) + '</li>');
        }
        out.push('<' + (ordered ? 'ol' : 'ul') + at + '>' + items.join('') + '</' + (ordered ? 'ol' : 'ul') + '>'); continue;
      }
      if (/^\s*\|/.test(line) && i + 1 < lines.length && /^\s*\|?\s*:?-+/.test(lines[i + 1])) {
        var rows = [];
        var cells = function (l) { return l.trim().replace(/^\||\|$/g, '').split('|'); };
        rows.push('<tr>' + cells(line).map(function (c) { return '<th>' + inline(c.trim()) + '</th>'; }).join('') + '</tr>');
        i += 2;
        while (i < lines.length && /^\s*\|/.test(lines[i])) rows.push('<tr>' + cells(lines[i++]).map(function (c) { return '<td>' + inline(c.trim()) + '</td>'; }).join('') + '</tr>');
        out.push('<table' + at + '>' + rows.join('') + '</table>'); continue;
      }
      if (!line.trim()) { i++; continue; }
      var para = [];
      while (i < lines.length && lines[i].trim() && !/^(#{1,6}\s|\s*```|\s*>|\s*([-*+]|\d+[.)])\s)/.test(lines[i])) para.push(lines[i++]);
      if (!para.length) para.push(lines[i++]);
      out.push('<p' + at + '>' + inline(para.join('\n')).replace(/\n/g, '<br>') + '</p>');
    }
    return out.join('\n');
  }

  function showView() { view.innerHTML = render(text); view.hidden = false; source.hidden = true; }

  function showSource() {
    if (readOnly || !source.hidden) return;
    source.textContent = text; source.hidden = false; view.hidden = true; source.focus();
  }

  function offsets() {
    var sel = window.getSelection();
    if (!sel.rangeCount || !source.contains(sel.anchorNode)) return { from: text.length, to: text.length };
    var r = sel.getRangeAt(0), pre = document.createRange();
    pre.selectNodeContents(source); pre.setEnd(r.startContainer, r.startOffset);
    var from = pre.toString().length;
    return { from: from, to: from + r.toString().length };
  }

  // The text node and offset holding a character offset of the source (typing can split it into several nodes).
  function point(offset) {
    var walker = document.createTreeWalker(source, NodeFilter.SHOW_TEXT), node, last = null;
    while ((node = walker.nextNode())) {
      if (offset <= node.textContent.length) return [node, offset];
      offset -= node.textContent.length; last = node;
    }
    if (!last) last = source.appendChild(document.createTextNode(''));
    return [last, last.textContent.length];
  }

  function select(from, to) {
    showSource();
    var a = point(from), b = point(to), r = document.createRange();
    r.setStart(a[0], a[1]); r.setEnd(b[0], b[1]);
    var sel = window.getSelection(); sel.removeAllRanges(); sel.addRange(r);
  }

  function undoState() { post({ type: 'undoState', canUndo: undo.length > 0, canRedo: redo.length > 0 }); }

  // A local edit: remembered for undo, counted, and sent to the host.
  function edited(next, keepRedo) {
    if (next === text) return;
    undo.push(text); if (undo.length > 200) undo.shift();
    if (!keepRedo) redo = [];
    text = next; revision++;
    post({ type: 'change', text: text, revision: revision });
    undoState();
  }

  function replace(from, to, insert, selFrom, selTo) {
    var next = text.slice(0, from) + insert + text.slice(to);
    edited(next);
    source.textContent = text;
    select(selFrom, selTo);
  }

  function linePrefix(prefix) {
    var o = offsets(), start = text.lastIndexOf('\n', o.from - 1) + 1;
    var line = text.slice(start).split('\n')[0];
    if (line.indexOf(prefix) === 0) replace(start, start + prefix.length, '', o.from - prefix.length, o.to - prefix.length);
    else replace(start, start, prefix, o.from + prefix.length, o.to + prefix.length);
  }

  function wrap(before, after, placeholder) {
    var o = offsets(), inner = text.slice(o.from, o.to) || placeholder;
    replace(o.from, o.to, before + inner + after, o.from + before.length, o.from + before.length + inner.length);
  }

  function block(template) {
    var o = offsets(), pre = o.from > 0 && text[o.from - 1] !== '\n' ? '\n\n' : o.from > 1 && text[o.from - 2] !== '\n' ? '\n' : '';
    replace(o.from, o.to, pre + template + '\n', o.from + pre.length + template.length + 1, o.from + pre.length + template.length + 1);
  }

  var formats = {
    bold: function () { wrap('**', '**', 'bold text'); },
    italic: function () { wrap('*', '*', 'italic text'); },
    code: function () { wrap('`', '`', 'code'); },
    link: function () { wrap('[', '](url)', 'link text'); },
    codeBlock: function () { var o = offsets(); wrap((o.from > 0 && text[o.from - 1] !== '\n' ? '\n' : '') + '```\n', '\n```' + (o.to < text.length && text[o.to] !== '\n' ? '\n' : ''), 'code'); },
    heading1: function () { linePrefix('# '); },
    heading2: function () { linePrefix('## '); },
    heading3: function () { linePrefix('### '); },
    blockquote: function () { linePrefix('> '); },
    bulletList: function () { linePrefix('- '); },
    numberedList: function () { linePrefix('1. '); },
    taskList: function () { linePrefix('- [ ] '); },
    horizontalRule: function () { block('---'); },
    pageBreak: function () { block('<div style="page-break-after: always"></div>'); },
    table: function () { block('| Column 1 | Column 2 | Column 3 |\n|----------|----------|----------|\n| Cell     | Cell     | Cell     |'); }
  };

  function applyTheme(t) {
    if (!t) return;
    var s = document.documentElement.style;
    if (t.colorScheme) s.setProperty('--scheme', t.colorScheme);
    if (t.background) s.setProperty('--bg', t.background);
    if (t.text) s.setProperty('--fg', t.text);
    if (t.bodyFont) s.setProperty('--body-font', t.bodyFont);
    if (t.headingFont) s.setProperty('--heading-font', t.headingFont);
    if (t.codeFont) s.setProperty('--code-font', t.codeFont);
    document.body.dataset.theme = t.name || 'standard';
  }

  source.addEventListener('input', function () { edited(source.textContent); });
  source.addEventListener('focus', function () { post({ type: 'focus', focused: true }); });
  source.addEventListener('blur', function () { post({ type: 'focus', focused: false }); showView(); });
  view.addEventListener('click', function (e) {
    var a = e.target.closest && e.target.closest('a');
    if (a) { e.preventDefault(); post({ type: 'openLink', href: a.getAttribute('href'), modifier: e.ctrlKey || e.metaKey ? 'ctrl' : 'none' }); return; }
    showSource();
  });
  document.addEventListener('selectionchange', function () {
    if (source.hidden) return;
    var o = offsets(); post({ type: 'selection', from: o.from, to: o.to });
  });
  window.addEventListener('scroll', function () {
    var blocks = view.querySelectorAll('[data-line]');
    for (var i = 0; i < blocks.length; i++) {
      if (blocks[i].getBoundingClientRect().bottom > 0) { post({ type: 'topLineChanged', line: +blocks[i].dataset.line, fraction: 0 }); return; }
    }
  });
  window.addEventListener('error', function (e) { post({ type: 'error', message: String(e.message) }); });

  function scrollToLine(line) {
    var blocks = view.querySelectorAll('[data-line]'), target = null;
    for (var i = 0; i < blocks.length; i++) if (+blocks[i].dataset.line <= line) target = blocks[i];
    if (target) window.scrollTo(0, target.offsetTop); else window.scrollTo(0, 0);
  }

  window.markdly = {
    init: function (p) {
      p = p || {};
      text = p.text || ''; revision = 0; readOnly = !!p.readOnly; assetBase = p.assetBase || '';
      source.spellcheck = p.spellcheck !== false;
      if (p.placeholder) view.dataset.placeholder = p.placeholder;
      if (p.fontSize) document.documentElement.style.setProperty('--font-size', p.fontSize + 'px');
      applyTheme(p.theme);
      showView();
      setTimeout(function () { post({ type: 'ready' }); undoState(); }, 0);
      return { version: VERSION };
    },
    setText: function (t) {
      if (t !== text) { text = t || ''; undo = []; redo = []; revision++; }
      if (source.hidden) showView(); else source.textContent = text;
      undoState();
      return revision;
    },
    getText: function () { return text; },
    flush: function () { if (!source.hidden) edited(source.textContent); return text; },
    format: function (action) { if (!readOnly && formats[action]) { showSource(); formats[action](); } },
    setTheme: applyTheme,
    setFontSize: function (px) { document.documentElement.style.setProperty('--font-size', px + 'px'); },
    setReadOnly: function (ro) { readOnly = !!ro; if (readOnly) showView(); },
    selectRange: select,
    scrollToLine: scrollToLine,
    scrollToTopLine: function (line, fraction) { scrollToLine(line); },
    find: function (q) { if (q) window.find(q); },
    focus: function () { showSource(); },
    undo: function () { if (undo.length) { redo.push(text); var t = undo.pop(); edited(t, true); undo.pop(); source.textContent = text; showView(); undoState(); } },
    redo: function () { if (redo.length) { edited(redo.pop(), true); source.textContent = text; showView(); } }
  };
})();
