// Galritor.UI: las funciones que los componentes llaman por JSInterop (galritor.*).
window.galritor = {
  // Pone el foco en el destino de «saltar al contenido», sin desplazamiento animado.
  enfocar(id) { document.getElementById(id)?.focus(); },
  // "light", "dark" o "" (el del sistema), en el data-bs-theme de <html>.
  ponerTema(tema) {
    if (tema) document.documentElement.setAttribute("data-bs-theme", tema);
    else document.documentElement.removeAttribute("data-bs-theme");
  },
  ponerIdioma(idioma) { document.documentElement.lang = idioma; },
  // Copia el texto al portapapeles; dice si lo ha conseguido.
  async copiar(texto) {
    try { await navigator.clipboard.writeText(texto); return true; } catch { return false; }
  }
};
