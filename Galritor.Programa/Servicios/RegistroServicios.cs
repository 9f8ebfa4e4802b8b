/*
 * Registers the desktop program's services in a dependency injection container and gets them ready
 * before the screen opens. AddGalritorPrograma fills the options through the optional callback,
 * then adds defaults and the program's services, which are mostly singletons. Defaults added with
 * TryAdd, or with the check on the database factory, give way to anything registered earlier.
 * GestorLicencia and SincronizadorGalritor are also exposed through interfaces that resolve to the
 * same instance. PrepararProgramaAsync runs once the container is built: it creates the data
 * folder, applies any pending restore, prepares the database, and then loads preferences and the
 * licence.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Galritor.Core;
using Galritor.Core.Buzones;
using Galritor.Core.Comprobaciones;
using Galritor.Core.Correo;
using Galritor.Core.Dns;
using Galritor.Core.Envios;
using Galritor.Core.Licencias;
using Galritor.Core.Rebotes;
using Galritor.Core.Respuestas;
using Galritor.Core.Seguridad;
using Galritor.Core.Sincronizacion;
using Galritor.Datos;

namespace Galritor.Programa.Servicios;

/// <summary>Lo que registra el programa de escritorio.</summary>
public static class RegistroServicios
{
    /// <summary>Nombre del cliente para entrar a la API, para poder preconfigurarlo si hace falta.</summary>
    public const string ClienteHttpApi = "galritor-api";

    /// <summary>Registra todo lo que el programa necesita.</summary>
    public static IServiceCollection AddGalritorPrograma(this IServiceCollection s, Action<OpcionesPrograma>? configurar = null)
    {
        var opciones = new OpcionesPrograma();
        // The callback runs before anything is registered, so every factory below reads the same
        // options object when its service is first resolved.
        configurar?.Invoke(opciones);
        s.AddSingleton(opciones);

        s.AddLocalization();
        // TryAdd keeps a TimeProvider that was registered earlier; otherwise the system clock is
        // used.
        s.TryAddSingleton(TimeProvider.System);

        // La base local.
        if (!s.Any(d => d.ServiceType == typeof(IDbContextFactory<ContextoLocal>)))
        {
            // The database path is built when the factory is first resolved, from
            // IEscritorio.CarpetaDatos, so the host must register IEscritorio; the check above
            // skips this if a factory already exists.
            s.AddDbContextFactory<ContextoLocal>((sp, o) =>
                o.UseSqlite(BaseLocal.Cadena(Path.Combine(sp.GetRequiredService<IEscritorio>().CarpetaDatos, "galritor.db"))),
                ServiceLifetime.Singleton);
        }

        // These TryAdd registrations only take effect if nothing was registered for the same
        // service type beforehand.
        s.TryAddSingleton<Galritor.Core.Envios.IEntregaCorreo, EntregaMailKit>();

        s.TryAddSingleton<IAccesoImap, AccesoImapMailKit>();

        // The resolver, the domain checker and the DNS client all read ServidoresDns from the same
        // options.
        s.TryAddSingleton<IResolutorDns>(sp => new ResolutorDnsPublico(sp.GetRequiredService<OpcionesPrograma>().ServidoresDns));
        s.TryAddSingleton(sp => new ComprobadorDominio(sp.GetRequiredService<IResolutorDns>(), sp.GetRequiredService<TimeProvider>()));
        s.TryAddSingleton<IConsultasDns>(sp => new ConsultasDnsClient(sp.GetRequiredService<OpcionesPrograma>().ServidoresDns));
        s.TryAddSingleton<ITokensMicrosoft>(sp => new TokensMicrosoft(sp.GetRequiredService<OpcionesPrograma>().IdAplicacionMicrosoft));

        // Auto-actualización del escritorio. Si antes no se ha registrado ningún IActualizador,
        // el programa funciona sin actualizador.
        s.TryAddSingleton<IActualizador, SinActualizador>();

        // Configuración de buzones desde el correo, con un cliente HTTP propio.
        s.AddHttpClient<IAutoconfiguracionCorreo, AutoconfiguracionThunderbird>(c => c.Timeout = TimeSpan.FromSeconds(8));
        s.AddTransient<AsistenteBuzon>();

        // Las comprobaciones de reputación.
        s.AddTransient<ComprobacionesRemitente>();

        // El cliente HTTP de la API.
        s.AddHttpClient(ClienteHttpApi, (sp, c) =>
        {
            var opc = sp.GetRequiredService<OpcionesPrograma>();
            c.BaseAddress = new Uri(opc.UrlApi.TrimEnd('/') + "/");
            c.Timeout = TimeSpan.FromSeconds(60);
        });

        // Built once, on first resolution; the country may be null when PaisDeWindows cannot work
        // out a region.
        s.AddSingleton(sp =>
        {
            var escritorio = sp.GetRequiredService<IEscritorio>();
            return new InformacionPrograma(
                escritorio.Version,
                escritorio.Windows,
                TextosCore.IdiomaInterfaz,
                PaisDeWindows(),
                HuellaPc.Calcular(escritorio.IdMaquina));
        });

        // The licence token public key comes from the options, so it must be set in the configure
        // callback.
        s.AddSingleton(sp => new GestorLicencia(
            sp.GetRequiredService<IDbContextFactory<ContextoLocal>>(),
            sp.GetRequiredService<IProtectorSecretos>(),
            sp.GetRequiredService<TimeProvider>(),
            Galritor.Contratos.Licencias.TokenLicencia.ClavePublica(sp.GetRequiredService<OpcionesPrograma>().ClavePublicaLicencias),
            sp.GetRequiredService<InformacionPrograma>()));

        // La misma instancia, vista como el plan del que dependen los envíos y la sincronización.
        s.AddSingleton<IPlanActual>(sp => sp.GetRequiredService<GestorLicencia>());

        // Credentials come through a delegate that resolves GestorLicencia on each call, not when
        // ClienteApi is constructed.
        s.AddSingleton(sp => new ClienteApi(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(ClienteHttpApi),
            sp.GetRequiredService<TimeProvider>(),
            ct => sp.GetRequiredService<GestorLicencia>().CredencialesAsync(ct)));

        s.AddSingleton<SincronizadorGalritor>();
        // Resolves to the same SincronizadorGalritor singleton, so both views share its state.
        s.AddSingleton<ISincronizadorBajas>(sp => sp.GetRequiredService<SincronizadorGalritor>());

        s.AddSingleton<IInformeDiario, InformeDiario>();

        // The IPlanActual passed here is the GestorLicencia singleton registered above.
        s.AddSingleton(sp => new MotorEnvio(
            sp.GetRequiredService<IDbContextFactory<ContextoLocal>>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<IEntregaCorreo>(),
            sp.GetRequiredService<IProtectorSecretos>(),
            sp.GetRequiredService<IPlanActual>(),
            sp.GetRequiredService<ISincronizadorBajas>(),
            sp.GetRequiredService<IInformeDiario>(),
            sp.GetRequiredService<ITokensMicrosoft>()));

        s.AddSingleton<ProcesadorRebotes>();
        s.AddSingleton<DetectorRespuestas>();

        s.AddSingleton<Preferencias>();
        s.AddSingleton<ServicioLicencia>();
        s.AddSingleton<ServicioEnvio>();
        s.AddSingleton<ServicioSincronizacion>();
        s.AddSingleton<ServicioCopias>();
        s.AddSingleton<ServicioExportacion>();
        s.AddSingleton<RevisionEnvio>();
        s.AddSingleton<ServicioBuzones>();
        s.AddSingleton<ServicioContactos>();
        s.AddSingleton<ServicioImportacion>();
        s.AddSingleton<ServicioPlantillas>();
        s.AddSingleton<ServicioCampanas>();
        s.AddSingleton<ServicioCorreos>();
        s.AddSingleton<ServicioIa>();
        s.AddSingleton<ServicioInicio>();
        s.AddSingleton<ServicioSeguridad>();
        s.AddSingleton<ServicioImagenes>();
        s.AddSingleton<ServicioAltas>();
        s.AddSingleton<ServicioResultados>();
        s.AddSingleton<ServicioDiagnostico>();
        s.AddSingleton<AvisosEscritorio>();
        s.AddSingleton<ServicioActualizaciones>();
        s.AddTransient<ServicioComprobaciones>();
        // Scoped, unlike the singletons above: each scope gets its own instance.
        s.AddScoped<Galritor.UI.Componentes.ServicioNotificaciones>();

        // The host starts TareasPrograma as a background service when it runs.
        s.AddHostedService<TareasPrograma>();

        return s;
    }

    /// <summary>Prepara lo que el programa necesita antes de abrir la pantalla.</summary>
    public static async Task PrepararProgramaAsync(this IServiceProvider sp, CancellationToken ct = default)
    {
        var escritorio = sp.GetRequiredService<IEscritorio>();
        // CreateDirectory does nothing if the folder already exists; both the restore and the
        // database file need it to exist.
        Directory.CreateDirectory(escritorio.CarpetaDatos);

        // Antes de abrir la base: si hay una copia pendiente de restaurar, se aplica ahora.
        ServicioCopias.AplicarRestauracionPendiente(escritorio.CarpetaDatos);

        await using (var bd = await sp.GetRequiredService<IDbContextFactory<ContextoLocal>>().CreateDbContextAsync(ct))
        {
            // The database is prepared before any service that reads from it is loaded.
            await BaseLocal.PrepararAsync(bd, ct);
        }

        // Both loads read from the database prepared above, so they must come after it.
        await sp.GetRequiredService<Preferencias>().CargarAsync(ct);
        await sp.GetRequiredService<ServicioLicencia>().CargarAsync(ct);
    }

    private static string? PaisDeWindows()
    {
        try
        {
            // The region comes from the system's current regional settings and is returned as a
            // two-letter ISO code.
            return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
        catch (ArgumentException)
        {
            // La referencia cultural del sistema puede ser un identificador que .NET no traduce a una
            // región ISO-3166; la información del país no se puede calcular entonces.
            return null;
        }
    }
}
