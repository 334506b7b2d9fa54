namespace ApiDigitalSilo.Models;

public class Bitacora
{
    public byte IdBitacora { get; set; }

    public byte FkIdUsuario { get; set; }

    public string? Accion { get; set; }

    public string? Tabla { get; set; }

    public string? Detalle { get; set; }

    public DateTime Fecha { get; set; }

    public virtual Usuario FkIdUsuarioNavigation { get; set; } = null!;
}
