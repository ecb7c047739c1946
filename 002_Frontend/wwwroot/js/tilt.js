// Browser-side helpers the UI calls through IJSRuntime: stored preferences and the theme.
window.LocalStorageHelper = {
  getItem: key => localStorage.getItem(key),
  getExcludedItems: () => JSON.parse(localStorage.getItem('excludedItems') || 'null'),
  // 0 means no region was chosen yet.
  getCdnRegion: () => parseInt(localStorage.getItem('cdnRegion') || '0', 10) || 0,
  setCdnRegion: region => localStorage.setItem('cdnRegion', String(region)),
  // 1 US, 2 EU, 3 KR, 4 TW, guessed from the browser's time zone.
  detectCdnRegion: () => {
    const zone = Intl.DateTimeFormat().resolvedOptions().timeZone || '';
    if (zone === 'Asia/Seoul') return 3;
    if (zone === 'Asia/Taipei') return 4;
    if (zone.startsWith('America/') || zone.startsWith('Pacific/') || zone.startsWith('Australia/')) return 1;
    return 2;
  },
};

function applyTiltTheme(theme) {
  document.documentElement.setAttribute('data-tilt-theme', theme);
  document.documentElement.setAttribute('data-bs-theme', theme === 'light' ? 'light' : 'dark');
}

window.tiltGetTheme = () => localStorage.getItem('tiltTheme') || 'wow';
window.tiltSetTheme = theme => { localStorage.setItem('tiltTheme', theme); applyTiltTheme(theme); };
applyTiltTheme(window.tiltGetTheme());

// The Gather page's alert while the minimap shows a node (attended gathering): a short beep,
// made in the page so no sound file is needed, repeated by the <audio id="audio_player" loop>.
window.initAudioPlayer = () => {
  const player = document.getElementById('audio_player');
  if (!player || player.src) return;
  const rate = 8000, samples = rate / 4, data = new DataView(new ArrayBuffer(44 + samples));
  const text = (at, s) => [...s].forEach((c, i) => data.setUint8(at + i, c.charCodeAt(0)));
  text(0, 'RIFF'); data.setUint32(4, 36 + samples, true); text(8, 'WAVEfmt ');
  data.setUint32(16, 16, true); data.setUint16(20, 1, true); data.setUint16(22, 1, true);
  data.setUint32(24, rate, true); data.setUint32(28, rate, true); data.setUint16(32, 1, true);
  data.setUint16(34, 8, true); text(36, 'data'); data.setUint32(40, samples, true);
  for (let i = 0; i < samples; i++)
    data.setUint8(44 + i, i < samples / 2 ? 128 + Math.round(60 * Math.sin(2 * Math.PI * 880 * i / rate)) : 128);
  player.src = URL.createObjectURL(new Blob([data], { type: 'audio/wav' }));
};
window.play = () => document.getElementById('audio_player')?.play().catch(() => { });
window.pause = () => document.getElementById('audio_player')?.pause();
