// La page VNC de l'onglet : elle demande ses réglages à VncTab (« ready »), puis ouvre noVNC sur le
// relais local. Les réglages ne passent jamais par l'adresse de la page.
import RFB from './novnc/core/rfb.js';
import { watchKeys } from './keys.js';
import { watchClipboard } from './clip.js';

const host = window.chrome.webview;

host.addEventListener('message', event => {
    const settings = event.data;
    const rfb = new RFB(document.getElementById('screen'), settings.url, {
        credentials: { password: settings.password },
        wsProtocols: ['binary'],
    });
    rfb.viewOnly = settings.viewOnly;
    rfb.qualityLevel = settings.quality;
    rfb.compressionLevel = settings.compression;
    rfb.scaleViewport = settings.view === 'fit';
    rfb.resizeSession = settings.view === 'resize';
    // Un mot de passe refusé est dit à l'onglet, avec les mots du serveur ; les autres fins, il les
    // apprend du relais.
    rfb.addEventListener('securityfailure', e => host.postMessage('refused:' + (e.detail.reason ?? '')));
    watchKeys(rfb);
    watchClipboard(rfb, settings.viewOnly);
}, { once: true });

host.postMessage('ready');
