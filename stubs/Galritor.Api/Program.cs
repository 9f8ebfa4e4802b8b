// Sustituto local de la API de Galritor (OpcionesPrograma.UrlApi, https://api.galritor.com), que no forma parte de
// este código. Responde en 127.0.0.1 solo a las rutas que el programa llama (RutasApi), con los registros de
// Galritor.Contratos y los datos en memoria: registro con prueba de trabajo, firma de cada petición, sincronización,
// seguimiento (píxel, clics y bajas), imágenes, altas desde la web, diagnósticos y telemetría.
// No concede ninguna licencia: no activa códigos ni firma tokens de licencia, así que el programa sigue en el plan
// gratuito, y las comprobaciones Pro (prueba de envío real y listas negras) se niegan.
// Arranque: dotnet run --project stubs/Galritor.Api -- --urls http://127.0.0.1:5080

Galritor.Api.ApiGalritor.Crear(args).Run();
