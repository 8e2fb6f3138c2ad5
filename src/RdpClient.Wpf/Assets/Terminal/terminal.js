// The SSH tab's terminal: xterm.js in the tab's WebView2, talking to SshSessionView. Every
// message either way is an object with a string "type"; sizes are integers, text is strings.
(function () {
  'use strict';

  // Present only inside WebView2. Opened as a plain page, the terminal runs and sends nothing.
  const webview = window.chrome && window.chrome.webview;

  function post(message) {
    if (webview) {
      webview.postMessage(message);
    }
  }

  // The backgrounds are the host's (SshSessionView.ApplyTerminalBackground), so the strip the
  // terminal does not cover matches it. The highlighter colours with the basic palette, so each
  // scheme keeps those eight readable on its background.
  const schemes = {
    dark: {
      background: '#0C0C0C', foreground: '#CCCCCC', cursor: '#FFFFFF', cursorAccent: '#0C0C0C',
      selectionBackground: '#FFFFFF40',
      black: '#0C0C0C', red: '#C50F1F', green: '#13A10E', yellow: '#C19C00',
      blue: '#0037DA', magenta: '#881798', cyan: '#3A96DD', white: '#CCCCCC',
      brightBlack: '#767676', brightRed: '#E74856', brightGreen: '#16C60C', brightYellow: '#F9F1A5',
      brightBlue: '#3B78FF', brightMagenta: '#B4009E', brightCyan: '#61D6D6', brightWhite: '#F2F2F2',
    },
    light: {
      background: '#FAFAFA', foreground: '#1F1F1F', cursor: '#1F1F1F', cursorAccent: '#FAFAFA',
      selectionBackground: '#0037DA33',
      black: '#1F1F1F', red: '#C50F1F', green: '#107C10', yellow: '#8A6400',
      blue: '#0037DA', magenta: '#881798', cyan: '#0B7285', white: '#6E6E6E',
      brightBlack: '#5A5A5A', brightRed: '#D13438', brightGreen: '#0E8A0E', brightYellow: '#7A5A00',
      brightBlue: '#3B5BDB', brightMagenta: '#9C27B0', brightCyan: '#0C8599', brightWhite: '#000000',
    },
  };

  // The chosen font first, then fallbacks that every Windows machine has.
  function fontStack(family) {
    return JSON.stringify(family) + ", Consolas, 'Courier New', monospace";
  }

  const term = new Terminal({
    fontFamily: fontStack('Cascadia Mono'),
    fontSize: 14,
    theme: schemes.dark,
    scrollback: 10000,
    cursorBlink: true,
  });
  const fitAddon = new FitAddon.FitAddon();
  term.loadAddon(fitAddon);
  // The host opens only http and https links, in the default browser.
  term.loadAddon(new WebLinksAddon.WebLinksAddon((event, uri) => post({ type: 'openLink', url: uri })));

  const container = document.getElementById('terminal');
  term.open(container);

  function fit() {
    fitAddon.fit();   // a changed size raises onResize, which tells the host
  }

  function applySettings(message) {
    const scheme = message.scheme === 'light' ? schemes.light : schemes.dark;
    term.options.fontFamily = fontStack(message.fontFamily);
    term.options.fontSize = message.fontSize;
    term.options.theme = scheme;
    document.body.style.background = scheme.background;
    fit();
  }

  // A local line, never sent to the shell: dimmed, on a line of its own. Each waits until the
  // output written before it and the previous status line are drawn, so the cursor column it
  // checks is the one they left.
  let statusWritten = Promise.resolve();
  function writeStatus(text) {
    statusWritten = statusWritten.then(() => new Promise((done) => term.write('', () => {
      const newline = term.buffer.active.cursorX > 0 ? '\r\n' : '';
      term.write(newline + '\x1b[2m' + text.replace(/\r?\n/g, '\r\n') + '\x1b[22m\r\n', done);
    })));
  }

  // The context menu and the browser's keys are off, and xterm sends Ctrl+C to the shell, so copy
  // and paste get keys of their own.
  term.attachCustomKeyEventHandler((event) => {
    const ctrlShift = event.ctrlKey && event.shiftKey && !event.altKey;
    const copy = ctrlShift && event.code === 'KeyC';
    const paste = (ctrlShift && event.code === 'KeyV')
      || (event.shiftKey && !event.ctrlKey && !event.altKey && event.code === 'Insert');
    if (!copy && !paste) {
      return true;
    }
    if (event.type === 'keydown') {
      if (copy && term.hasSelection()) {
        navigator.clipboard.writeText(term.getSelection()).catch(() => { });
      } else if (paste) {
        // The host grants the clipboard-read permission this needs.
        navigator.clipboard.readText().then((text) => term.paste(text)).catch(() => { });
      }
    }
    event.preventDefault();   // no second, native paste
    return false;
  });

  term.onData((data) => post({ type: 'input', data: data }));

  if (webview) {
    webview.addEventListener('message', (event) => {
      const message = event.data;
      switch (message && message.type) {
        case 'settings':
          applySettings(message);
          break;
        case 'output':
          term.write(message.data);   // raw VT text, already highlighted by the host
          break;
        case 'status':
          writeStatus(message.text);
          break;
        case 'focus':
          term.focus();
          break;
      }
    });
  }

  // The size is measured once the fonts are in; the host opens the shell at it.
  document.fonts.ready.then(() => {
    fit();
    term.onResize((size) => post({ type: 'resize', cols: size.cols, rows: size.rows }));
    new ResizeObserver(() => fit()).observe(container);
    post({ type: 'ready', cols: term.cols, rows: term.rows });
  });
})();
