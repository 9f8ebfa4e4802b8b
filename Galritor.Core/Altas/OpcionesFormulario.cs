using System.Net;
using System.Text;
using System.Text.Json;
using Galritor.Contratos;
using Galritor.Contratos.Api;

namespace Galritor.Core.Altas;

/// <summary>Cómo es el formulario de altas de una campaña; se guarda como JSON en <c>Campana.FormularioAltas</c>.</summary>
public sealed record OpcionesFormulario
{
    /// <summary>Los campos que el formulario puede pedir, además del correo.</summary>
    public static readonly IReadOnlyList<string> CamposVisibles = [.. LimitesAltas.Campos.Where(c => c != "idioma")];

    public IReadOnlyList<string> Campos { get; init; } = ["nombre"];
    public IReadOnlyList<string> Obligatorios { get; init; } = [];
    public string Idioma { get; init; } = "es";
    /// <summary>El texto del botón; vacío, el de serie del idioma.</summary>
    public string Boton { get; init; } = "";
    /// <summary>La página de privacidad que enlaza el consentimiento.</summary>
    public string? Privacidad { get; init; }
    /// <summary>Si el código lleva su propio estilo.</summary>
    public bool Estilos { get; init; } = true;

    public static OpcionesFormulario DesdeJson(string? json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<OpcionesFormulario>(json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    public string AJson() => JsonSerializer.Serialize(this);
}

/// <summary>El código que se pega en una web para recoger altas: el formulario HTML y el ejemplo de la API.</summary>
public static class GeneradorFormulario
{
    /// <summary>El formulario, que se envía a <c>{urlSeguimiento}/alta/{codigo}</c>.</summary>
    public static string Html(OpcionesFormulario o, string urlSeguimiento, string codigo, string nombreCampana, string empresa, string? color)
    {
        string T(string clave, params object[] a) => E(TextosCore.En(o.Idioma, clave, a));
        var h = new StringBuilder();
        h.Append($"<form class=\"galritor-alta\" method=\"post\" action=\"{E(TokensSeguimiento.UrlAlta(urlSeguimiento, codigo))}\" accept-charset=\"utf-8\" aria-label=\"{E(nombreCampana)}\">");
        if (o.Estilos)
            h.Append("<style>.galritor-alta label{display:block;margin:0 0 12px}.galritor-alta input[type=text],.galritor-alta input[type=email]{width:100%;padding:8px;box-sizing:border-box}")
                .Append($".galritor-alta button{{background:{E(color ?? "#1d4ed8")};color:#fff;border:0;padding:10px 18px;cursor:pointer}}</style>");
        h.Append($"<label>{T("Altas.Formulario.Email")} *<input type=\"email\" name=\"email\" required maxlength=\"{LimitesAltas.LargoEmail}\"></label>");
        foreach (var campo in OpcionesFormulario.CamposVisibles.Where(o.Campos.Contains))
        {
            var obligatorio = o.Obligatorios.Contains(campo);
            h.Append($"<label>{T("Altas.Formulario.Campo." + campo)}{(obligatorio ? " *" : "")}<input type=\"text\" name=\"{campo}\" maxlength=\"{LimitesAltas.LargoCampo}\"{(obligatorio ? " required" : "")}></label>");
        }
        h.Append($"<input type=\"hidden\" name=\"idioma\" value=\"{E(o.Idioma)}\">");
        h.Append($"<div style=\"position:absolute;left:-9999px\" aria-hidden=\"true\"><input type=\"text\" name=\"{LimitesAltas.CampoTrampa}\" tabindex=\"-1\" autocomplete=\"off\"></div>");
        var privacidad = o.Privacidad is { Length: > 0 } p ? $" <a href=\"{E(p)}\" target=\"_blank\" rel=\"noopener\">{T("Altas.Formulario.Privacidad")}</a>" : "";
        h.Append($"<label><input type=\"checkbox\" name=\"consentimiento\" value=\"1\" required> {T("Altas.Formulario.Consentimiento", empresa)}{privacidad}</label>");
        h.Append($"<button type=\"submit\">{(o.Boton.Length > 0 ? E(o.Boton) : T("Altas.Formulario.Boton"))}</button></form>");
        return h.ToString();
    }

    /// <summary>Una llamada de ejemplo a <c>POST {urlApi}/v1/altas</c> con la clave de ingesta.</summary>
    public static string EjemploApi(string urlApi, string codigo, string clave, string idioma) =>
        $"curl -X POST {urlApi.TrimEnd('/')}{RutasApi.Altas} \\\n" +
        $"  -H \"Authorization: Bearer {clave}\" \\\n" +
        "  -H \"Content-Type: application/json\" \\\n" +
        $"  -d '{JsonSerializer.Serialize(new { campana = codigo, email = "ana@ejemplo.com", nombre = TextosCore.En(idioma, "Ejemplo.Nombre"), idioma, consentimiento = true })}'";

    private static string E(string s) => WebUtility.HtmlEncode(s);
}
