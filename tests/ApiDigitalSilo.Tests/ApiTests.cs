using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ApiDigitalSilo.Tests;

public class ApiTests : IClassFixture<ApiFixture>
{
    private readonly ApiFixture api;

    public ApiTests(ApiFixture api)
    {
        this.api = api;
    }

    private Task<HttpResponseMessage> Login(string user, string pass) =>
        api.CreateClient().PostAsJsonAsync("api/Login", new { user, pass });

    private async Task<HttpClient> SignIn()
    {
        var client = api.CreateClient();
        var login = await Json(await Login("admin", "admin123"));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["token"]!);
        return client;
    }

    private static async Task<string> Success(HttpResponseMessage response)
    {
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, response.StatusCode + " " + body);
        return body;
    }

    private static async Task<JsonNode> Json(HttpResponseMessage response) => JsonNode.Parse(await Success(response))!;

    // The actions of the audit rows that the seeded admin (IdUsuario 1) left on a table, oldest first
    private static async Task<string[]> Audit(HttpClient client, string tabla) =>
        (await client.GetFromJsonAsync<JsonArray>("api/Bitacora"))!
            .Where(b => (string?)b!["tabla"] == tabla && (int)b["fkIdUsuario"]! == 1)
            .Select(b => (string)b!["accion"]!).ToArray();

    [Fact]
    public async Task WeatherForecast_GivesFiveForecastsWithoutToken()
    {
        var forecasts = await api.CreateClient().GetFromJsonAsync<JsonArray>("WeatherForecast");

        Assert.Equal(5, forecasts!.Count);
    }

    [Fact]
    public async Task Swagger_DescribesTheControllers()
    {
        string document = await api.CreateClient().GetStringAsync("swagger/v1/swagger.json");

        Assert.Contains("/api/CicloAplicacion/{id}", document);
    }

    [Fact]
    public async Task Api_WithoutToken_Is401()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.CreateClient().GetAsync("api/Departamento")).StatusCode);
    }

    [Fact]
    public async Task Login_GivesTokenForSeededUser_And401ForWrongPassword()
    {
        var login = await Json(await Login("admin", "admin123"));

        Assert.Equal("Administrador", (string?)login["rolNombre"]);
        Assert.False(string.IsNullOrEmpty((string?)login["token"]));
        Assert.Null(login["pass"]);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("admin", "otra")).StatusCode);
    }

    [Fact]
    public async Task Departamentos_CreateGetUpdateDelete_AreAudited()
    {
        var client = await SignIn();

        var created = await client.PostAsJsonAsync("api/Departamento", new { departamentoNombre = "Bodega", descripcion = "Granos" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        int id = (int)(await Json(created))["idDepartamento"]!;
        Assert.Equal("Bodega", (string?)(await Json(await client.GetAsync($"api/Departamento/{id}")))["departamentoNombre"]);

        await Success(await client.PutAsJsonAsync("api/Departamento", new { idDepartamento = id, departamentoNombre = "Bodega 2", descripcion = "Granos" }));
        Assert.Contains((await client.GetFromJsonAsync<JsonArray>("api/Departamento"))!, d => (string?)d!["departamentoNombre"] == "Bodega 2");
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("api/Departamento", new { idDepartamento = 250, departamentoNombre = "x", descripcion = "y" })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/Departamento/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Departamento/{id}")).StatusCode);
        Assert.Equal(new[] { "CREATE", "UPDATE" }, await Audit(client, "Departamento"));
    }

    [Fact]
    public async Task Usuarios_CreateListUpdateDelete_DeleteMarksInactivoAndEndsSignIn()
    {
        var client = await SignIn();
        var usuario = new { idUsuario = 0, fkIdDepartamento = 1, fkIdRol = 1, cedula = "101", userName = "ana", contrasena = "clave", nombre = "Ana", estado = "Activo" };

        await Success(await client.PostAsJsonAsync("api/Usuario", usuario));
        var ana = (await client.GetFromJsonAsync<JsonArray>("api/Usuario"))!.Single(u => (string?)u!["userName"] == "ana")!;
        Assert.Equal("Sistemas", (string?)ana["fkIdDepartamentoNavigation"]!["departamentoNombre"]);
        Assert.Equal("Administrar", (string?)ana["fkIdRolNavigation"]!["rolPermisos"]![0]!["fkIdPermisoNavigation"]!["permisoNombre"]);
        int id = (int)ana["idUsuario"]!;

        await Success(await client.PutAsJsonAsync("api/Usuario", usuario with { idUsuario = id, nombre = "Ana Maria" }));
        var guardado = await Json(await client.GetAsync($"api/Usuario/{id}"));
        Assert.Equal("Ana Maria", (string?)guardado["nombre"]);
        Assert.Null(guardado["contrasena"]);
        // an id past the tinyint key's range deactivates no other user
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"api/Usuario/{id + 256}")).StatusCode);
        await Success(await Login("ana", "clave"));

        await Success(await client.DeleteAsync($"api/Usuario/{id}"));
        Assert.Equal("Inactivo", (string?)(await Json(await client.GetAsync($"api/Usuario/{id}")))["estado"]);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("ana", "clave")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/Usuario/250")).StatusCode);
        Assert.Equal(new[] { "CREATE", "UPDATE", "DELETE" }, await Audit(client, "Usuario"));
    }

    [Fact]
    public async Task Recetas_CreateGetUpdateDelete_AreAudited()
    {
        var client = await SignIn();
        var receta = new { idReceta = 7, abreviatura = "MZ", recetaDetalle = "Maiz", ciclo = "Verano" };

        await Success(await client.PostAsJsonAsync("api/CicloAplicacion", receta));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/CicloAplicacion", receta)).StatusCode);
        Assert.Equal("Maiz", (string?)(await Json(await client.GetAsync("api/CicloAplicacion/7")))["recetaDetalle"]);

        await Success(await client.PutAsJsonAsync("api/CicloAplicacion", receta with { recetaDetalle = "Maiz tardio" }));
        Assert.Contains((await client.GetFromJsonAsync<JsonArray>("api/CicloAplicacion"))!, r => (string?)r!["recetaDetalle"] == "Maiz tardio");
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("api/CicloAplicacion", receta with { idReceta = 8 })).StatusCode);

        Assert.Equal("Se elimino la receta", (string?)(await Json(await client.DeleteAsync("api/CicloAplicacion/7")))["message"]);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/CicloAplicacion/7")).StatusCode);
        Assert.Equal(new[] { "CREATE", "UPDATE", "DELETE" }, await Audit(client, "Receta"));
    }

    [Fact]
    public async Task ErrorLog_FailingStatementReachesTheControllersLog()
    {
        var client = await SignIn();

        // no department 250: the insert breaks its foreign key, and the controller answers 400
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/Usuario", new { fkIdDepartamento = 250, fkIdRol = 1, cedula = "9", userName = "x", contrasena = "x", nombre = "x", estado = "Activo" })).StatusCode);

        Assert.Contains(api.Errors, e => e.StartsWith("Usuario: admin. Funcion: Post(Usuario dato). Error: "));
    }

    [Fact]
    public async Task CriteriosTecnicos_CreateGetUpdateDelete_AreAuditedAsCriterioTecnico()
    {
        var client = await SignIn();

        await Success(await client.PostAsJsonAsync("api/CriterioTecnico", new { criterioDetalle = "Humedad", peso = 12.5m }));
        int id = (int)(await client.GetFromJsonAsync<JsonArray>("api/CriterioTecnico"))!.Single()!["idCriterio"]!;

        await Success(await client.PutAsJsonAsync("api/CriterioTecnico", new { idCriterio = id, criterioDetalle = "Humedad maxima", peso = 13.75m }));
        Assert.Equal(13.75m, (decimal)(await Json(await client.GetAsync($"api/CriterioTecnico/{id}")))["peso"]!);

        await Success(await client.DeleteAsync($"api/CriterioTecnico/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/CriterioTecnico/{id}")).StatusCode);
        Assert.Equal(new[] { "CREATE", "UPDATE", "DELETE" }, await Audit(client, "CriterioTecnico"));
    }

    [Fact]
    public async Task Bitacora_CreateGetUpdateDelete()
    {
        var client = await SignIn();
        var fila = new { idBitacora = 0, fkIdUsuario = 1, accion = "REVISION", tabla = "Silo", detalle = "Inspeccion", fecha = new DateTime(2026, 12, 1, 8, 30, 15) };

        var created = await client.PostAsJsonAsync("api/Bitacora", fila);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        int id = (int)(await Json(created))["idBitacora"]!;

        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync("api/Bitacora", fila with { idBitacora = id, detalle = "Inspeccion final" })).StatusCode);
        var guardada = await Json(await client.GetAsync($"api/Bitacora/{id}"));
        Assert.Equal("Inspeccion final", (string?)guardada["detalle"]);
        Assert.Equal(fila.fecha, (DateTime)guardada["fecha"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("api/Bitacora", fila with { idBitacora = 250 })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/Bitacora/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Bitacora/{id}")).StatusCode);
    }
}
