using ApiDigitalSilo.Controllers;
using ApiDigitalSilo.Models;
using Microsoft.EntityFrameworkCore;

namespace ApiDigitalSilo.Services
{
    public class ServiceBitacora
    {
        private readonly DigitalSiloDbContext dbContext;
        private ILogsService logs;

        public ServiceBitacora(DigitalSiloDbContext context, IConfiguration config, ILogsService iLogs)
        {
            dbContext = context;
            logs = iLogs;
        }

        // Guarda en la bitacora la accion que hizo el usuario sobre la tabla
        public async Task UpdateBitacora(string username, string accion, string tabla, string detalle)
        {
            Usuario? usuario = await dbContext.Usuarios.FirstOrDefaultAsync(u => u.UserName == username);

            if (usuario == null)
            {
                logs.LogError("Usuario: " + username + ". Funcion: UpdateBitacora(). Usuario no encontrado");
                return;
            }

            dbContext.Bitacoras.Add(new Bitacora
            {
                FkIdUsuario = usuario.IdUsuario,
                Accion = accion,
                Tabla = tabla,
                Detalle = detalle,
                Fecha = DateTime.Now
            });
            await dbContext.SaveChangesAsync();
        }
    }
}
