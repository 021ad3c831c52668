/*
 * A service line of a work order, with Sati, Cijena and RadniNalogId.
 */
namespace Jallezo.Wpf.Models;

public class ServisStavka
{
    public int Id { get; set; }
    public string Naziv { get; set; } = "";
    public decimal Sati { get; set; }
    public decimal Cijena { get; set; }
    public int RadniNalogId { get; set; }
}
