/*
 * Serves bearer-authenticated CRUD endpoints for departments over two data paths. The EF Core
 * context handles listing, creating and deleting. Direct SQL over the "conexion" connection string
 * handles the single read, through Dapper, and the update, through SqlCommand. Create and update
 * write an audit entry through ServiceBitacora after the database change succeeds, tagged with the
 * caller's Name claim, while delete writes none. Caught errors are logged through ILogsService and
 * turned into 500, 404 or 400 responses, depending on the action.
 */
using System.Security.Claims;
using ApiDigitalSilo.Models;
using ApiDigitalSilo.Services;

using Dapper;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace ApiDigitalSilo.Controllers
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route("api/[controller]")]
    [ApiController]
    public class DepartamentoController : ControllerBase
    {
        private readonly DigitalSiloDbContext context;
        private IConfiguration configuration;
        private ILogsService logs;
        private String stringCon;
        private String username;

        public DepartamentoController(DigitalSiloDbContext contexto, IConfiguration config, ILogsService iLogs, IHttpContextAccessor httpContextAccessor)
        {
            context = contexto;
            configuration = config;
            logs = iLogs;
            // Null when there is no HttpContext or the principal has no Name claim.
            username = httpContextAccessor.HttpContext?.User.FindFirst(ClaimTypes.Name)?.Value;
            // Used by the Dapper read and the SqlCommand update, which bypass the EF context and
            // its change tracking.
            stringCon = configuration.GetConnectionString("conexion");
        }

        [HttpGet()]
        public async Task<ActionResult<IEnumerable<Departamento>>> Get()
        {
            return await context.Departamentos.ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Departamento>> Get(int id)
        {
            try
            {
                // Dapper opens the closed connection for the query and closes it afterwards; the
                // using block disposes it on every exit path.
                using (var connection = new SqlConnection(stringCon))
                {
                    // The id is passed as the @Id parameter, bound from the anonymous object
                    // below, and is not spliced into the SQL text.
                    string consultaSQL = @"SELECT 
                                    d.IdDepartamento,
                                    d.DepartamentoNombre,
                                    d.Descripcion
                                FROM 
                                    Departamento d
                                WHERE 
                                    d.IdDepartamento = @Id";
                    // Returns null for zero rows and throws if more than one row comes back; the
                    // catch turns that throw into a 500.
                    Departamento departamento = await connection.QuerySingleOrDefaultAsync<Departamento>(consultaSQL, new {Id = id });
                    if (departamento == null)
                    {
                        // A missing department is logged as an error before the 404 is returned.
                        logs.LogError("Usuario: "+ username+ ". Funcion: GetDepartamento(). Departamento no encontrado, id: "+id);

                        return NotFound();
                    }

                    return Ok(departamento);
                }
            }
            catch (Exception ex)
            {
                logs.LogError("Funcion: GetDepartamento(). Error en: "+ex.Message);
                return StatusCode(StatusCodes.Status500InternalServerError, "Error interno del servidor");
            }
        }

        [HttpPost]
        public async Task<ActionResult<Departamento>> Post(Departamento departamento)
        {
            // Created before the try, so an exception from constructing it is not caught and
            // escapes the action.
            var bitacora = new ServiceBitacora(context, configuration, logs);
            try
            {
                context.Departamentos.Add(departamento);
                await context.SaveChangesAsync();
                await bitacora.UpdateBitacora(username, "CREATE", "Departamento", departamento.DepartamentoNombre+". Area: "+departamento.Descripcion);
                // Answers 201 with the saved entity and a Location header that points at the Get
                // action taking an id, using the key EF holds after the insert.
                return CreatedAtAction(nameof(Get), new { id = departamento.IdDepartamento}, departamento);
            }
            catch (Exception ex)
            {
                logs.LogError($"Error al crear el departamento: {ex.Message}");
                return StatusCode(StatusCodes.Status500InternalServerError, "Error interno del servidor. No se pudo crear el departamento."); // Retorna código 500
            }
        }

        [HttpPut]
        public async Task<IActionResult> Put([FromBody] Departamento departamento)
        {
            try
            {
                using (var connection = new SqlConnection(stringCon))
                {
                    // Unlike Dapper, SqlCommand needs the connection opened explicitly before it
                    // executes.
                    await connection.OpenAsync();

                    string sqlUpdate = @"
                                UPDATE [dbo].[Departamento]
                                SET 
                                    DepartamentoNombre = @DepartamentoNombre,
                                    Descripcion = @Descripcion
                                WHERE 
                                    IdDepartamento = @IdDepartamento";

                    using (var command = new SqlCommand(sqlUpdate, connection))
                    {
                        // Each property is bound to the named placeholder of the same name; the
                        // statement sets only the name and description, never the key.
                        command.Parameters.Add(new SqlParameter("@IdDepartamento", departamento.IdDepartamento));
                        command.Parameters.Add(new SqlParameter("@DepartamentoNombre", departamento.DepartamentoNombre));
                        command.Parameters.Add(new SqlParameter("@Descripcion", departamento.Descripcion));

                        // Ejecutar la actualización
                        int rowsAffected = await command.ExecuteNonQueryAsync();

                        // Verificar si se actualizó algún registro
                        if (rowsAffected > 0)
                        {
                        
                            // Reached only when a row was actually updated, so only real changes
                            // get an audit entry.
                            String detalle = $"Codigo: {departamento.IdDepartamento}, Nombre: {departamento.DepartamentoNombre}, Descripcion: {departamento.Descripcion}";
                            ServiceBitacora bitacora = new ServiceBitacora(context, configuration, logs);
                            await bitacora.UpdateBitacora(username, "UPDATE", "Departamento", "Actualizando departamento, datos: " + detalle);
                            return Ok();
                        }
                        else
                        {
                            // Zero rows affected means no department has that IdDepartamento, so
                            // the action answers 404 and writes no audit entry.
                            logs.LogError("Funcion: Put([FromBody] Departamento values). Error: No se encontró el departamento para actualizar.");
                            return NotFound();
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any SQL or audit failure ends here as a 400, even when the update has already
                // committed.
                logs.LogError("Funcion: Put([FromBody] Departamento values). Error: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(byte id)
        {
            // This action has no try/catch, so database errors propagate to the framework; a route
            // value outside 0–255 cannot bind to the byte parameter.
            var departamento = await context.Departamentos.FindAsync(id);
            if (departamento == null)
            {
                return NotFound();
            }

            context.Departamentos.Remove(departamento);
            await context.SaveChangesAsync();

            // Answers 204 with no body.
            return NoContent();
        }

        private bool DepartamentoExists(byte id)
        {
            // Checks existence with an Any query instead of loading the entity.
            return context.Departamentos.Any(e => e.IdDepartamento == id);
        }
    }
}
