// Galritor.Programa: atajos de teclado del marco e inserción de texto en los campos (galritorPrograma.*).
window.galritorPrograma = (() => {
  let marco = null;
  // Ctrl+K busca, F1 abre la ayuda y Alt+1…9 va a la sección de ese número.
  function tecla(e) {
    if (!marco) return;
    let atajo = null;
    if ((e.ctrlKey || e.metaKey) && e.key.toLowerCase() === "k") atajo = "buscar";
    else if (e.key === "F1") atajo = "ayuda";
    else if (e.altKey && !e.ctrlKey && e.key >= "1" && e.key <= "9") atajo = e.key;
    if (!atajo) return;
    e.preventDefault();
    marco.invokeMethodAsync("Atajo", atajo);
  }
  return {
    iniciar(referencia) { marco = referencia; document.addEventListener("keydown", tecla); },
    terminar() { document.removeEventListener("keydown", tecla); marco = null; },
    // Pone el texto donde está el cursor del campo y avisa a Blazor con un «input» y un «change».
    insertar(id, texto) {
      const campo = document.getElementById(id);
      if (!campo) return;
      const desde = campo.selectionStart ?? campo.value.length, hasta = campo.selectionEnd ?? desde;
      campo.setRangeText(texto, desde, hasta, "end");
      campo.focus();
      campo.dispatchEvent(new Event("input", { bubbles: true }));
      campo.dispatchEvent(new Event("change", { bubbles: true }));
    }
  };
})();
