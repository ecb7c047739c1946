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
