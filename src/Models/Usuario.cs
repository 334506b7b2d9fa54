/*
 * User entity with a byte key, department and role foreign keys, login name, password, display
 * name and state, and navigations to its Bitacora entries, department and role.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ApiDigitalSilo.Models;

public class Usuario
{
    public byte IdUsuario { get; set; }

    public byte FkIdDepartamento { get; set; }

    public byte FkIdRol { get; set; }

    public string? Cedula { get; set; }

    public string UserName { get; set; } = null!;

    /// <summary>
    /// System.Text.Json leaves this out whenever it writes a Usuario, but still reads it from
    /// request bodies.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWriting)]
    public string Contrasena { get; set; } = null!;

    public string? Nombre { get; set; }

    public string Estado { get; set; } = null!;

    public virtual ICollection<Bitacora> Bitacoras { get; set; } = new List<Bitacora>();

    public virtual Departamento FkIdDepartamentoNavigation { get; set; } = null!;

    public virtual Rol FkIdRolNavigation { get; set; } = null!;
}
