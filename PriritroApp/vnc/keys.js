// Le clavier va à l'écran distant dès que l'onglet prend le focus, sans clic. En lecture seule,
// noVNC n'envoie aucune touche.
export function watchKeys(rfb) {
    rfb.addEventListener('connect', () => rfb.focus());
    window.addEventListener('focus', () => rfb.focus());
}
