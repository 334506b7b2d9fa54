namespace ApiDigitalSilo.Models;

public class CicloAplicacion
{
    public byte FkIdGrupo { get; set; }

    public byte FkIdReceta { get; set; }
}
