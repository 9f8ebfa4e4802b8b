using System.Text;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Galritor.Contratos;
using Galritor.Core.Campanas;
using Galritor.Core.Contactos;
using Galritor.Core.Correo;
using Galritor.Core.Importacion;
using Galritor.Core.Plantillas;
using Galritor.Core.Resultados;
using Galritor.Core.Seguridad;
using Galritor.Datos.Modelo;

namespace Galritor.Tests.Core;

public sealed class CoreTests : BaseCore
{
    private static OpcionesImportacion Opciones(TablaImportada t) => new()
    {
        Mapeo = Importador.Adivinar(t, t.PareceConTitulos), ComprobarDominios = false, CorregirErratas = true,
        DeclaraBaseLegal = true, Origen = "Feria", BaseLegal = "Interés legítimo", NuevaLista = "Feria",
    };

    [Theory]
    [InlineData(".csv")]
    [InlineData(".xlsx")]
    public async Task ImportarClasificaLasFilasYDejaLasNuevasListasParaEnviar(string extension)
    {
        string[][] filas = [["Correo", "Nombre"], ["ana@cliente.es", "Ana"], ["ANA@cliente.es", "Ana bis"], ["luis@gmial.com", "Luis"], ["sin-arroba.es", "Nadie"]];
        var ruta = Path.Combine(Carpeta, "lista" + extension);
        if (extension == ".csv")
            await File.WriteAllLinesAsync(ruta, filas.Select(f => string.Join(';', f)));
        else
        {
            using var libro = new XLWorkbook();
            var hoja = libro.AddWorksheet("Hoja1");
            for (var i = 0; i < filas.Length; i++)
                for (var j = 0; j < 2; j++) hoja.Cell(i + 1, j + 1).Value = filas[i][j];
            libro.SaveAs(ruta);
        }
        await using var bd = await AbrirAsync();
        var importador = new Importador(bd, Reloj, new PlanFijo());
        var tabla = await LectorTabla.LeerFicheroAsync(ruta);

        var analisis = await importador.AnalizarAsync(tabla, Opciones(tabla));
        Assert.Equal([ClaseFila.Nueva, ClaseFila.Duplicada, ClaseFila.Errata, ClaseFila.Invalida], analisis.Filas.Select(f => f.Clase));
        var informe = await importador.ImportarAsync(analisis, Opciones(tabla));

        Assert.Equal((2, 1, 1, 1), (informe.Nuevos, informe.ErratasCorregidas, informe.Duplicadas, informe.Invalidas));
        var contactos = await bd.Contactos.OrderBy(c => c.Email).Select(c => new { c.Email, c.Nombre, c.Estado }).ToListAsync();
        Assert.Equal([new { Email = "ana@cliente.es", Nombre = (string?)"Ana", Estado = EstadoContacto.Activo },
            new { Email = "luis@gmail.com", Nombre = (string?)"Luis", Estado = EstadoContacto.Activo }], contactos);
        Assert.Equal(2, await bd.ContactosListas.CountAsync(cl => cl.IdLista == informe.IdLista));
        Assert.Equal(498, await new GestorContactos(bd, Reloj, new PlanFijo()).HuecoAsync());
    }

    [Fact]
    public async Task LaErrataCorregidaNoEntraSiLaDireccionEstaDadaDeBajaOVetada()
    {
        await using var bd = await AbrirAsync();
        bd.Supresiones.Add(new Supresion { EmailNorm = "luis@gmail.com", Fecha = Ahora });
        bd.Vetados.Add(new Vetado { Huella = Huellas.De("eva@gmail.com"), Fecha = Ahora });
        await bd.SaveChangesAsync();
        var importador = new Importador(bd, Reloj, new PlanFijo());
        var tabla = LectorTabla.LeerTexto("Correo;Nombre\nluis@gmial.com;Luis\neva@gmial.com;Eva");

        var informe = await importador.ImportarAsync(await importador.AnalizarAsync(tabla, Opciones(tabla)), Opciones(tabla));

        Assert.Equal((0, 1, 1), (informe.Nuevos, informe.SaltadosPorBaja, informe.Vetados));
        Assert.Empty(bd.Contactos);
    }

    [Fact]
    public async Task UnSegmentoGuardadoSeleccionaLosContactosQueCumplenSusReglas()
    {
        await using var bd = await AbrirAsync();
        var lista = new Lista { Nombre = "Clientes", FechaCreacion = Ahora };
        Contacto K(string email, string ciudad, int? diasSinAbrir = null, EstadoContacto estado = EstadoContacto.Activo)
        {
            var c = Contacto(email, estado);
            c.Ciudad = ciudad;
            c.UltimaAperturaHumana = diasSinAbrir is { } d ? Ahora.AddDays(-d) : null;
            return c;
        }
        var ana = K("ana@a.es", "Madrid", 2);
        var bea = K("bea@b.es", "madrid", 40);
        var carlos = K("carlos@c.es", "Sevilla", 1);
        var dani = K("dani@d.es", "Madrid", estado: EstadoContacto.BajaVoluntaria);
        bd.AddRange(lista, ana, bea, carlos, dani);
        await bd.SaveChangesAsync();
        bd.ContactosListas.AddRange(new ContactoLista { IdContacto = ana.Id, IdLista = lista.Id, FechaAlta = Ahora },
            new ContactoLista { IdContacto = carlos.Id, IdLista = lista.Id, FechaAlta = Ahora });
        await bd.SaveChangesAsync();
        var segmentos = new Segmentos(bd, Reloj);

        var madrilenos = await segmentos.GuardarAsync("Madrid activos", new DefinicionSegmento
        {
            Condiciones = [new(TipoCondicion.Estado, "0"), new(TipoCondicion.Campo, "MADRID", "Ciudad"), new(TipoCondicion.NoEnLista, lista.Id.ToString())],
        });
        var recientes = new DefinicionSegmento
        {
            Todas = false, Condiciones = [new(TipoCondicion.EnLista, lista.Id.ToString()), new(TipoCondicion.AbrioEnDias, "7")],
        };

        Assert.Equal([bea.Id], await segmentos.IdsAsync(await segmentos.LeerAsync(madrilenos)));
        Assert.Equal([ana.Id, carlos.Id], (await segmentos.IdsAsync(recientes)).Order());
    }

    [Fact]
    public async Task ElBorradoRgpdQuitaTodoYDejaLaHuellaYElCertificado()
    {
        await using var bd = await AbrirAsync();
        var campana = Campana("Otoño");
        var ana = Contacto("ana@cliente.es");
        bd.AddRange(campana, ana, new Supresion { EmailNorm = ana.EmailNorm, Motivo = "baja", Fecha = Ahora });
        await bd.SaveChangesAsync();
        var envio = new Envio { IdMensaje = campana.Mensajes[0].Id, IdContacto = ana.Id, IdCampana = campana.Id, Email = ana.Email,
            Dominio = ana.Dominio, Token = "t1", Estado = EstadoEnvio.Enviado, FechaCreacion = Ahora, FechaEnvio = Ahora, NumAperturas = 1 };
        bd.Envios.Add(envio);
        await bd.SaveChangesAsync();
        bd.Aperturas.Add(new Apertura { IdEnvio = envio.Id, Fecha = Ahora });
        await bd.SaveChangesAsync();

        var informe = await new BorradoDefinitivo(bd, Reloj).BorrarAsync(ana.Id, "La interesada", BorradoDefinitivo.PalabraConfirmacion("es"), "es");

        Assert.False(await bd.Contactos.AnyAsync() || await bd.Envios.AnyAsync() || await bd.Aperturas.AnyAsync() || await bd.Supresiones.AnyAsync());
        Assert.Equal(Huellas.De("ana@cliente.es"), (await bd.Vetados.SingleAsync()).Huella);
        var borrado = await bd.Borrados.SingleAsync();
        Assert.Equal((informe.Referencia, 1, 1, "a**@cliente.es"), (borrado.Referencia, borrado.Envios, borrado.Aperturas, borrado.Pista));
        var certificado = CertificadoSupresion.Texto(informe, new FichaEmpresa { RazonSocial = "Tienda Sol SL" }, "es", Reloj);
        Assert.Contains(informe.Referencia, certificado);
        Assert.Contains("Tienda Sol SL", certificado);

        var tabla = LectorTabla.LeerTexto("Email\nAna@Cliente.es\n");
        var analisis = await new Importador(bd, Reloj, new PlanFijo()).AnalizarAsync(tabla, Opciones(tabla));
        Assert.Equal(ClaseFila.Vetada, Assert.Single(analisis.Filas).Clase);
    }

    [Fact]
    public async Task UnCorreoSePersonalizaConSusCamposYElAnalisisSenalaLasReglasQueIncumple()
    {
        await using var bd = await AbrirAsync();
        var ana = Contacto("ana@cliente.es");
        (ana.Nombre, ana.Personalizados["Sector"]) = ("ANA GARCÍA", "Textil");
        await new GestorContactos(bd, Reloj, new PlanFijo()).GuardarAsync(ana);
        var k = await bd.Contactos.AsNoTracking().SingleAsync();
        var contenido = new ContenidoCorreo
        {
            Bloques = [new(TipoBloque.Texto, "Hola {{PrimerNombre}}, ¿qué tal va {{Empresa|tu negocio}} en el sector {{Sector}}?"),
                new(TipoBloque.Boton, "Ver oferta", "https://bit.ly/oferta")],
        };
        var html = DisenosCorreo.Componer(contenido, "es", new FichaEmpresa { RazonSocial = "Tienda Sol SL", Direccion = "Calle Mayor 1" });

        var campos = Personalizacion.Campos(new DatosDestinatario(k.Email) { Nombre = k.Nombre, Personalizados = k.Personalizados }, "es", new DateOnly(2026, 3, 4));
        Assert.Contains("Hola Ana, ¿qué tal va tu negocio en el sector Textil?", Personalizacion.Aplicar(html, campos));

        var informe = AnalizadorSpam.Analizar("¡¡Oferta!!", html, HtmlATexto.Convertir(html), "es", camposPropios: ["Sector"]);
        Assert.Contains(informe.Hallazgos, h => h.Regla == "URL_ACORTADA" && h.Gravedad == Gravedad.Alta);
        Assert.Contains(informe.Hallazgos, h => h.Regla == "ASUNTO_SIGNOS");
        Assert.DoesNotContain(informe.Hallazgos, h => h.Regla == "CAMPO_DESCONOCIDO");
    }

    [Fact]
    public void ElDisenoDeMarcaComponeUnTextoConSaltosYSeparador()
    {
        var html = DisenosCorreo.Componer(ContenidoCorreo.DeTexto("Hola:\nlínea dos\n\n---\n\nAdiós, en \"https://tiendasol.test/oferta\"", DisenosCorreo.Marca),
            "es", new FichaEmpresa { RazonSocial = "Tienda Sol SL" });
        Assert.Contains("línea dos", html);
        Assert.Contains("Adiós", html);
        Assert.Contains("href=\"https://tiendasol.test/oferta\"", html);
    }

    [Fact]
    public async Task LosResultadosDeUnaCampanaSeMidenYSeExportanACsvYXlsx()
    {
        await using var bd = await AbrirAsync();
        var campana = Campana("Primavera");
        var contactos = Enumerable.Range(1, 5).Select(i => Contacto($"c{i}@cliente.es")).ToList();
        bd.AddRange(campana);
        bd.AddRange(contactos);
        await bd.SaveChangesAsync();
        var envios = contactos.Select((k, i) => new Envio { IdMensaje = campana.Mensajes[0].Id, IdContacto = k.Id, IdCampana = campana.Id,
            Email = k.Email, Dominio = k.Dominio, Token = "t" + i, FechaCreacion = Ahora, FechaEnvio = Ahora,
            Estado = i == 4 ? EstadoEnvio.Pendiente : EstadoEnvio.Enviado, NumAperturas = i == 0 ? 2 : 0, NumAperturasHumanas = i == 0 ? 1 : 0,
            NumClics = i == 1 ? 1 : 0, Rebotado = i == 2, FechaBaja = i == 3 ? Ahora : null }).ToList();
        bd.Envios.AddRange(envios);
        await bd.SaveChangesAsync();
        bd.Aperturas.Add(new Apertura { IdEnvio = envios[0].Id, Fecha = Ahora, Dispositivo = "Movil" });
        bd.Clics.Add(new Clic { IdEnvio = envios[1].Id, Fecha = Ahora, Url = "https://tienda.es/oferta" });
        await bd.SaveChangesAsync();
        var filtro = new FiltroResultados(IdCampana: campana.Id);

        var fila = Assert.Single(await new ConsultasResultados(bd, Reloj, new PlanFijo()).PorCampanaAsync(filtro));
        Assert.Equal(new Metricas(4, 1, 1, 1, 1, 1, 0), fila.Metricas);
        Assert.Equal(0.25, fila.Metricas.TasaApertura);
        await Assert.ThrowsAsync<SoloProException>(() => new ConsultasResultados(bd, Reloj, new PlanFijo()).AperturasAsync(filtro));
        var pro = new ConsultasResultados(bd, Reloj, new PlanFijo(TipoLicencia.Pro));
        var apertura = Assert.Single(await pro.AperturasAsync(filtro));
        Assert.Equal(("c1@cliente.es", "Primavera", "01", "Movil"), (apertura.Email, apertura.Campana, apertura.Orden, apertura.Dispositivo));
        Assert.Equal("https://tienda.es/oferta", Assert.Single(await pro.ClicsAsync(filtro)).Url);

        IReadOnlyList<object>[] datos = [[fila.Campana, fila.Metricas.Enviados, fila.Metricas.TasaApertura!.Value]];
        using var csv = new MemoryStream();
        await Exportador.CsvAsync(csv, ["Campaña", "Enviados", "Apertura"], datos, "es");
        Assert.Equal("Campaña;Enviados;Apertura\r\nPrimavera;4;0,25\r\n", Encoding.UTF8.GetString(csv.ToArray()).TrimStart('\uFEFF'));
        using var xlsx = new MemoryStream();
        Exportador.Xlsx(xlsx, "Resultados", ["Campaña", "Enviados", "Apertura"], datos);
        using var libro = new XLWorkbook(xlsx);
        Assert.Equal(("Primavera", 4d), (libro.Worksheet(1).Cell(2, 1).GetString(), libro.Worksheet(1).Cell(2, 2).GetDouble()));

        var error = await Assert.ThrowsAsync<CampanaConEnviosException>(() => new GestorCampanas(bd, Reloj, new PlanFijo()).EliminarAsync(campana.Id));
        Assert.Equal(4, error.Enviados);
    }

    [Fact]
    public async Task UnaCampanaNoArrancaMientrasTengaProblemas()
    {
        await using var bd = await AbrirAsync();
        var vacia = new Campana { Nombre = "Vacía", Archivada = Ahora, FechaCreacion = Ahora };
        var lista = Campana("Lista");
        lista.Remitente!.Activo = false;
        var otras = new[] { Campana("Uno", activa: true), Campana("Dos", activa: true) };
        var ana = Contacto("ana@cliente.es");
        bd.AddRange(vacia, lista, ana);
        bd.AddRange(otras);
        await bd.SaveChangesAsync();
        bd.Suscripciones.Add(new Suscripcion { IdContacto = ana.Id, IdCampana = lista.Id, FechaAlta = Ahora });
        await bd.SaveChangesAsync();
        var gestor = new GestorCampanas(bd, Reloj, new PlanFijo());

        Assert.Equal([ProblemaArranque.CampanaArchivada, ProblemaArranque.SinRemitente, ProblemaArranque.SinMensajes,
            ProblemaArranque.SinDiasDeEnvio, ProblemaArranque.SinPersonas, ProblemaArranque.LimiteCampanasActivas],
            (await gestor.PonerEnMarchaAsync(vacia.Id)).Problemas);
        Assert.Equal([ProblemaArranque.RemitenteInactivo, ProblemaArranque.LimiteCampanasActivas], (await gestor.PonerEnMarchaAsync(lista.Id)).Problemas);
        Assert.False(await bd.Campanas.AnyAsync(c => c.Activa && (c.Id == vacia.Id || c.Id == lista.Id)));

        await bd.Remitentes.Where(r => r.Id == lista.IdRemitente).ExecuteUpdateAsync(s => s.SetProperty(r => r.Activo, true));
        await gestor.PararAsync(otras[0].Id);
        var arranque = await gestor.PonerEnMarchaAsync(lista.Id);
        Assert.True(arranque.PuedeArrancar);
        Assert.Equal(1, arranque.Personas);
        Assert.True(await bd.Campanas.Where(c => c.Id == lista.Id).Select(c => c.Activa).SingleAsync());
    }

    [Fact]
    public async Task ElPlanGratisTopaLosContactosActivosYLasCampanasActivas()
    {
        await using var bd = await AbrirAsync();
        bd.Contactos.AddRange(Enumerable.Range(1, 499).Select(i => Contacto($"c{i}@cliente.es")));
        bd.Contactos.Add(Contacto("baja@cliente.es", EstadoContacto.BajaVoluntaria));
        bd.Campanas.AddRange(Campana("Uno", activa: true), Campana("Dos", activa: true));
        await bd.SaveChangesAsync();
        var gestor = new GestorContactos(bd, Reloj, new PlanFijo());

        await gestor.GuardarAsync(Contacto("ultimo@cliente.es"));
        var contactos = await Assert.ThrowsAsync<LimiteDelPlanException>(() => gestor.GuardarAsync(Contacto("sobra@cliente.es")));
        Assert.Equal(("Contactos", 500), (contactos.Que, contactos.Limite));
        var campanas = await Assert.ThrowsAsync<LimiteDelPlanException>(() => new LimitesDelPlan(bd, new PlanFijo()).ComprobarCampanaActivaAsync(0));
        Assert.Equal(("CampanasActivas", 2), (campanas.Que, campanas.Limite));
    }
}
