// Shared by room.html, message.html and renderer.html: turns the app's message JSON (the core's
// DecodedMessage: id, seq, ts, type, from_name, plain, html, renderer, previews...) into page nodes,
// and tells the app the page is ready by navigating to "console:_loaded".
(function (w) {
  function esc(s) {
    return String(s == null ? '' : s).replace(/[&<>"']/g, function (c) {
      return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c];
    });
  }
  function pad(n) { return (n < 10 ? '0' : '') + n; }
  function time(ts) {
    if (!ts) return '';
    var d = new Date(ts);
    return pad(d.getHours()) + ':' + pad(d.getMinutes());
  }
  // Search results mark each match between ★ and ☆.
  function marks(html) { return html.replace(/★/g, '<mark>').replace(/☆/g, '</mark>'); }
  function links(html) {
    return html.replace(/\bhttps?:\/\/[^\s<]+/g, function (u) { return '<a href="' + u + '">' + u + '</a>'; });
  }
  function text(m) {
    if (m.html) return marks(m.html);
    if (m.renderer === 'code') return '<pre>' + marks(esc(m.plain)) + '</pre>';
    var t = links(esc(m.plain)).replace(/\n/g, '<br>');
    if (m.renderer === 'markdown')
      t = t.replace(/\*\*([^*]+)\*\*/g, '<b>$1</b>').replace(/\*([^*]+)\*/g, '<i>$1</i>')
           .replace(/`([^`]+)`/g, '<code>$1</code>');
    return marks(t);
  }
  // The first child of box whose attribute name has the value v (no CSS.escape on old web views).
  function child(box, name, v) {
    for (var c = box.firstChild; c; c = c.nextSibling)
      if (c.getAttribute && c.getAttribute(name) === String(v)) return c;
    return null;
  }
  function key(m) {
    if (m.id) return 'id-' + m.id;
    if (m.seq != null) return 'seq-' + m.seq;
    return m.type + '-' + (m.ts || 0);
  }
  function message(m) {
    var el = document.createElement('div');
    el.className = 'msg ' + (m.type || '');
    el.setAttribute('data-key', key(m));
    if (m.seq != null) el.setAttribute('data-seq', m.seq);
    if (m.type === 'silence') {
      el.innerHTML = '<span class="sep">' + (m.since_ts ? time(m.since_ts) : 'just now') + '</span>';
      return el;
    }
    if (m.type === 'off_record') {
      el.innerHTML = '<span class="sep">off the record</span>';
      return el;
    }
    if (m.is_from_self) el.className += ' self';
    if (m.is_mentioned || m.do_highlight) el.className += ' mention';
    if (m.is_pending) el.className += ' pending';
    if (m.is_new) el.className += ' new';
    el.innerHTML = '<div class="head"><b class="' + esc(m.from_css) + '">' + esc(m.from_name) + '</b> ' +
      '<span class="ts">' + time(m.ts) + (m.is_edited ? ' (edited)' : '') + '</span></div>' +
      '<div class="body">' + text(m) + '</div><div class="previews"></div>';
    (m.previews || []).forEach(function (p) { addPreview(el, p); });
    return el;
  }
  function addPreview(el, p) {
    var box = el.querySelector('.previews');
    var id = 'p-' + p.href_index + '-' + p.url;
    if (!box || child(box, 'data-id', id)) return;
    var a = document.createElement('a');
    a.setAttribute('data-id', id);
    a.href = p.href || p.url;
    if (/image/.test(p.type || '')) {
      var img = document.createElement('img');
      img.src = p.url;
      a.appendChild(img);
    } else {
      a.textContent = p.url;
    }
    box.appendChild(a);
  }
  function ready() {
    // The app intercepts this navigation (RoomWebViewClient); nothing is sent before it.
    setTimeout(function () { w.location.href = 'console:_loaded'; }, 0);
  }
  w.JalvotecRender = { esc: esc, message: message, addPreview: addPreview, key: key, ready: ready, child: child };
})(window);
