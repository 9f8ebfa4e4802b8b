using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Galritor.Contratos.Api;
using Galritor.Core;
using Galritor.Core.Reputacion;
using Galritor.Datos.Modelo;
using Galritor.Programa.Servicios;
using Galritor.UI.Componentes;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Galritor.Programa.Paginas
{
  /// <summary>
  /// Página de seguridad del envío: lo que está frenado ahora, las cifras de los
  /// últimos días contra su límite, los buzones con sus registros y los mecanismos
  /// que protegen el envío.
  /// </summary>
  /// <remarks>
  /// El marcador junta todo el envío: lo que se envía, lo que vuelve, las bajas, las
  /// quejas que llegaron y los contactos que llevan demasiado sin abrir nada. Cada
  /// uno se lee contra su límite y del color que le toca.
  /// 
  /// Lo que va pausado aparece aquí, con lo que hace falta para revisarlo o reanudarlo.
  /// </remarks>
  public partial class PaginaSeguridad
  {
    private EstadoSeguridad? _estado;
    private int _inactivosEnvios;
    private int _inactivosDias;
    private int _porDominioHora;

    protected override async Task OnInitializedAsync()
    {
      await using (var bd = await Fabrica.CreateDbContextAsync())
      {
        var ajustes = new Ajustes(bd);
        _inactivosEnvios = await ajustes.EnteroAsync("Inactivos.Envios");
        _inactivosDias = await ajustes.EnteroAsync("Inactivos.Dias");
        _porDominioHora = await ajustes.EnteroAsync("MaxPorDominioHora");
      }
      _estado = await Seguridad.LeerAsync();
    }

    private async Task ReanudarAsync(string dominio)
    {
      await Inicio.ReanudarProveedorAsync(dominio);
      Notificaciones.Mostrar(T["Ajustes.Pausados.Reanudado", dominio]);
      _estado = await Seguridad.LeerAsync();
    }

    private sealed record Mecanismo(string Clave, string Icono, bool Ajustable, object[] Cifras);

    private static readonly (string Clave, int Pasos)[] Guias =
    [
      ("Spam", 7), ("Buzones", 5), ("Devueltos", 5), ("Quejas", 3), ("Registros", 4), ("Listas", 4),
    ];

    private IEnumerable<Mecanismo> Mecanismos()
    {
      yield return new Mecanismo(
        "Devueltos", "octagon-x", false,
        [Pct(FrenoSeguridad.TopeRebotes), FrenoSeguridad.VentanaCampana]);

      yield return new Mecanismo(
        "Bajas", "user-minus", false,
        [Pct(FrenoSeguridad.TopeBajas), FrenoSeguridad.VentanaCampana]);

      yield return new Mecanismo("Proveedor", "pause", false, [FrenoSeguridad.EnviosProveedor, FrenoSeguridad.DiasProveedor, FrenoSeguridad.HorasParaAbrirse]);

      yield return new Mecanismo("Buzon", "shield-x", false, [FrenoSeguridad.RechazosBuzon]);

      yield return new Mecanismo("Inactivos", "clock", true, [_inactivosEnvios, _inactivosDias]);

      yield return new Mecanismo(
        "Calentamiento", "gauge", false,
        [Galritor.Datos.Modelo.Remitente.Rampa[0], Galritor.Datos.Modelo.Remitente.Rampa.Count]);

      yield return new Mecanismo("Cupos", "send", true, []);

      yield return new Mecanismo("PorProveedor", "server", false, [_porDominioHora]);

      yield return new Mecanismo("Supresion", "lock", false, []);
      yield return new Mecanismo("Baja", "circle-check", false, []);
      yield return new Mecanismo("Repaso", "flask-conical", false, []);
      yield return new Mecanismo("Comprobaciones", "shield-check", false, []);
    }

    private string EstadoBuzon(BuzonSeguridad b) => b.Frenado
      ? T["Seguridad.Buzon.Frenado"]
      : !b.Activo ? T["Seguridad.Buzon.Apagado"] : b.DiaDeCalentamiento is { } dia
        ? T["Seguridad.Buzon.Calentando", dia, Remitente.Rampa.Count]
        : T["Seguridad.Buzon.Bien"];

    private static string N(int numero) => numero.ToString("N0", CultureInfo.CurrentCulture);

    private static string Pct(double? tasa) => tasa is not { } t
      ? "—"
      : t.ToString(t > 0 && t < 0.01 ? "P1" : "P0", CultureInfo.CurrentCulture);

    private static string Pct(decimal tasa) => Pct((double)tasa);

    private static TonoMarcador TonoDe(double? tasa, double tope) =>
      tasa is not { } t ? TonoMarcador.Neutro : t > tope ? TonoMarcador.Peligro : TonoMarcador.Bien;

    private static Tono TonoDe(ResultadoComprobacion r) => r switch
    {
      ResultadoComprobacion.Cumple => Tono.Bien,
      ResultadoComprobacion.Aviso => Tono.Cuidado,
      ResultadoComprobacion.Critico => Tono.Peligro,
      _ => Tono.Neutro,
    };
  }
}
