namespace ApiDigitalSilo.Models;

public class CriterioTecnico
{
    public byte IdCriterio { get; set; }

    public string? CriterioDetalle { get; set; }

    public decimal Peso { get; set; }
}
