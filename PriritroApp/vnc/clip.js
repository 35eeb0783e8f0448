// Le texte copié sur le serveur passe dans le presse-papiers du poste, selon les règles de
// VncClipboardPolicy : jamais en lecture seule ni onglet caché, rien de vide ni de plus d'un million
// de caractères, et pas deux fois le même texte.
const maxChars = 1_000_000;
let last = null;

export function watchClipboard(rfb, viewOnly) {
    if (viewOnly) return;
    rfb.addEventListener('clipboard', e => {
        const text = e.detail.text;
        if (document.visibilityState !== 'visible' || !text || text.length > maxChars || text === last) return;
        last = text;
        navigator.clipboard.writeText(text).catch(() => {});
    });
}
