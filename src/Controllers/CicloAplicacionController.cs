/*
 * Reads and writes Receta rows through HTTP endpoints that require a Bearer token. The SQL runs
 * through Dapper or a plain SqlCommand on the "conexion" connection string, while the EF context
 * is used only to look up a recipe name and to build ServiceBitacora. The constructor captures the
 * caller's Name claim once, and every audit entry uses it, as do most log lines. After a create,
 * an update or a delete succeeds, the action records an audit entry through
 * ServiceBitacora.UpdateBitacora; the reads record nothing. Every failure is caught, logged
 * through ILogsService and returned as a 400 or 500, never rethrown.
 */
using System.Security.Claims;
using ApiDigitalSilo.Models;
using ApiDigitalSilo.Services;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace ApiDigitalSilo.Controllers
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route("api/[controller]")]
    [ApiController]
    public class CicloAplicacionController : ControllerBase
    {
        /// <summary>
        /// Used only by GetNameRecipe and to construct ServiceBitacora.
        /// </summary>
        private readonly DigitalSiloDbContext dbContext;
        private IConfiguration configuration;
        private ILogsService logs;
        /// <summary>
        /// Each action opens a new SqlConnection with this string; GetConnectionString returns null
        /// when the key is absent.
        /// </summary>
        private string stringCon;
        private string username;

        public CicloAplicacionController(DigitalSiloDbContext context, IConfiguration config, ILogsService iLogs, IHttpContextAccessor httpContextAccessor)
        {
            dbContext = context;
            configuration = config;
            logs = iLogs;
            // If there is no current HttpContext or no Name claim, username stays null, and
            // concatenating it into log text gives an empty string.
            username = httpContextAccessor.HttpContext?.User.FindFirst(ClaimTypes.Name)?.Value;
            stringCon = configuration.GetConnectionString("conexion");
        }

        [HttpGet]
        public async Task<ActionResult<Receta>> Get()
        {
            List<Receta> lst = new List<Receta>();

            try
            {
                using (var connection = new SqlConnection(stringCon))
                {
                    // The alias RecetaDetalle is needed because Dapper maps columns to properties
                    // by name, and the model has no Detalle property.
                    string query = @"SELECT 
                                    r.IdReceta,
                                    r.Abreviatura,
                                    r.Detalle AS RecetaDetalle,
                                    r.Ciclo
                                FROM 
                                    Receta r";

                    // Dapper opens the closed connection for the query and closes it afterwards.
                    lst = (List<Receta>)await connection.QueryAsync<Receta>(query);

                }
            }
            catch (Exception ex)
            {
                logs.LogError("Usuario: " + username + ". Funcion: RecetaController.Get(). Error en: " + ex.Message);
                return StatusCode(StatusCodes.Status500InternalServerError, "Error interno del servidor");
            }

            return Ok(lst);
        }


        [HttpGet("{id}")]
        public async Task<ActionResult<Receta>> Get(int id)
        {
            Receta receta = new Receta();

            try
            {
                using (var connection = new SqlConnection(stringCon))
                {
                    string query = @"SELECT 
                                    r.IdReceta,
                                    r.Abreviatura,
                                    r.Detalle AS RecetaDetalle,
                                    r.Ciclo
                                FROM 
                                    Receta r                                
                                WHERE 
                                    r.IdReceta = @Id";

                    // Returns null when no row matches, and throws if more than one row matches;
                    // that exception reaches the catch and becomes a 500.
                    receta = await connection.QuerySingleOrDefaultAsync<Receta>(query, new { Id = id });

                    if (receta == null)
                    {
                        // Si la receta es nula, devuelve un resultado NotFound.
                        logs.LogError("Usuario: " + username + ". Funcion: RecetaController.Get(int id). Usuario no encontrado, id " + id);
                        // Returning here still disposes the connection through the using block.
                        return NotFound();
                    }

                }
            }
            catch (Exception ex)
            {
                logs.LogError("Usuario: " + username + ". Funcion: RecetaController.Get(int id). Error en: " + ex.Message);
                return StatusCode(StatusCodes.Status500InternalServerError, "Error interno del servidor");
            }

            return Ok(receta);
        }

        // POST api/<CicloAplicacionController>
        [HttpPost]
        public async Task<ActionResult<Receta>> Post([FromBody] Receta values)
        {
            try
            {
                // Accede al token desde la solicitud
                var authToken = HttpContext.Request.Headers["Authorization"].ToString().Replace("Bearer ", "");
                // Replace strips the "Bearer " prefix; a missing header turns into an empty
                // string, which gets a 401.
                if (string.IsNullOrEmpty(authToken))
                {
                    return Unauthorized("Token no encontrado en la solicitud.");
                }

                // The client supplies IdReceta for the insert, and the Detalle parameter takes its
                // value from RecetaDetalle; if the insert throws, the error is logged, a 400 is
                // returned and no audit entry is written.
                using (var connection = new SqlConnection(stringCon))
                {
                    // Usando Dapper
                    await connection.ExecuteAsync(
                        "INSERT INTO Receta (IdReceta, Abreviatura, Detalle, Ciclo) VALUES (@IdReceta, @Abreviatura, @Detalle, @Ciclo)",
                        new { values.IdReceta, values.Abreviatura, Detalle = values.RecetaDetalle, values.Ciclo });

                    var serviceBitacora = new ServiceBitacora(dbContext, configuration, logs);
                    // The audit entry is written after the insert has committed, so if this call
                    // throws, the row stays saved even though the response is 400.
                    await serviceBitacora.UpdateBitacora(username, "CREATE", "Receta", values.RecetaDetalle);
                }
            }
            catch (Exception ex)
            {
                // Manejar la excepción
                logs.LogError("Usuario: " + username + ". Funcion: Post(Receta dato). Error: " + ex.Message);
                return BadRequest();
            }

            return Ok("Se guardo la receta");
        }

        // PUT api/<CicloAplicacionController>
        [HttpPut]
        public async Task<IActionResult> Put([FromBody] Receta values)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    // A raw SqlCommand, unlike Dapper, needs the connection opened explicitly
                    // before it runs.
                    await connection.OpenAsync();

                    // Define la consulta SQL con parámetros
                    string sqlQuery = @"
                    UPDATE [dbo].[Receta]
                    SET 
                        Abreviatura = @Abreviatura,
                        Detalle = @Detalle,
                        Ciclo = @Ciclo
                    WHERE 
                        IdReceta = @IdReceta";

                    using (SqlCommand command = new SqlCommand(sqlQuery, connection))
                    {
                        // Agrega los parámetros y sus valores al comando
                        command.Parameters.Add(new SqlParameter("@IdReceta", values.IdReceta));
                        command.Parameters.Add(new SqlParameter("@Abreviatura", values.Abreviatura));
                        command.Parameters.Add(new SqlParameter("@Detalle", values.RecetaDetalle));
                        command.Parameters.Add(new SqlParameter("@Ciclo", values.Ciclo));

                        // Ejecuta la consulta SQL y obtén el número de filas afectadas
                        int rowsAffected = await command.ExecuteNonQueryAsync();

                        // Zero affected rows means no Receta has this IdReceta, because the WHERE
                        // clause matches only the key.
                        if (rowsAffected > 0)
                        {
                            // Actualización exitosa, ahora añade un registro en la bitácora
                            string datos = "Codigo:" + values.IdReceta.ToString() + " Nombre abreviatura:" + values.Abreviatura + " Detalle:" + values.RecetaDetalle + " Ciclo:" + values.Ciclo;

                            // Example: IdReceta 3, Abreviatura "R1", RecetaDetalle "Base" and
                            // Ciclo "C2" give datos = "Codigo:3 Nombre abreviatura:R1 Detalle:Base
                            // Ciclo:C2".
                            var serviceBitacora = new ServiceBitacora(dbContext, configuration, logs);
                            await serviceBitacora.UpdateBitacora(username, "UPDATE", "Receta", "Actualizando receta, datos: " + datos);

                            return Ok();
                        }
                        else
                        {
                            // La receta no existe
                            logs.LogError("Funcion: Put([FromBody] Receta values). Error: " + rowsAffected);

                            return NotFound(); // Devuelve un NotFound si la receta no existe
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Manejar otras excepciones
                logs.LogError("Funcion: Put([FromBody] Receta values). Error: " + ex.Message);
                return BadRequest();
            }
        }

        // DELETE api/<CicloAplicacionController>/5
        [HttpDelete("{code}")]
        public async Task<IActionResult> Delete(byte code)
        {

            try
            {
                using (SqlConnection connection = new SqlConnection(stringCon))
                {
                    string sqlQuery = "DELETE FROM Receta WHERE IdReceta = @Id";

                    // The name must be read before the DELETE, because afterwards the row is gone
                    // and the audit text could not include it.
                    string nombre = GetNameRecipe(code);

                    // Dapper opens the connection itself; the result is the number of rows the
                    // DELETE removed.
                    int rowsAffected = await connection.ExecuteAsync(sqlQuery, new { Id = code });

                    if (rowsAffected > 0)
                    {
                        var serviceBitacora = new ServiceBitacora(dbContext, configuration, logs);
                        await serviceBitacora.UpdateBitacora(username, "DELETE", "Receta", "Se elimino la receta codigo: " + code + " nombre:" + nombre);

                        return Ok(new { Message = "Se elimino la receta" });
                    }
                    else
                    {
                        logs.LogError("Usuario: " + username + ". Funcion: DeleteReceta(int code). Error eliminando la receta id: " + code + " nombre:" + nombre);

                        // Si no se eliminó ninguna fila, la receta no fue encontrada.
                        return NotFound();
                    }

                }
            }
            catch (Exception e)
            {
                // After logging, control falls through to the 500 below.
                logs.LogError("Usuario: " + username + ". Funcion: DeleteReceta(int code). Error en: " + e.Message);
            }

            // Only an exception reaches this line, because every path through the try block
            // returns.
            return StatusCode(StatusCodes.Status500InternalServerError, "Error interno del servidor");
        }

        private string GetNameRecipe(int code)
        {
            // FirstOrDefault gives null when no recipe matches, so the name is null and shows as
            // empty in the audit text.
            var recipe = dbContext.Receta?.FirstOrDefault(e => e.IdReceta == code);
            return recipe?.Abreviatura;
        }
    }
}
