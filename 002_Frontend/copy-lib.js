// Copies the served front-end packages into wwwroot/lib, where the Razor library serves them.
const fs = require('fs');
const path = require('path');
const copies = {
  'bootstrap/dist': 'bootstrap',
  'bootstrap-icons/font': 'bootstrap-icons/font',
  'leaflet/dist': 'leaflet',
};
for (const [from, to] of Object.entries(copies)) {
  const target = path.join(__dirname, 'wwwroot', 'lib', to);
  fs.rmSync(target, { recursive: true, force: true });
  fs.cpSync(path.join(__dirname, 'node_modules', from), target, { recursive: true });
}
