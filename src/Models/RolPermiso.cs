/*
 * Join entity between Rol and Permiso holding both foreign keys, a state string and both names.
 * The null! initializers only silence nullable warnings; the navigations are filled when they are
 * loaded.
 */
namespace ApiDigitalSilo.Models;

public class RolPermiso
{
    public byte IdRolPermiso { get; set; }

    public byte FkIdRol { get; set; }

    public byte FkIdPermiso { get; set; }

    public string? Estado { get; set; }

    public string? RolNombre { get; set; }

    public string? PermisoNombre { get; set; }

    public virtual Permiso FkIdPermisoNavigation { get; set; } = null!;

    public virtual Rol FkIdRolNavigation { get; set; } = null!;
}
