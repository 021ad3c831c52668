/*
 * A part line on a work order, linked to the order by RadniNalogId.
 */
namespace Jallezo.Wpf.Models;

public class DioStavka
{
    public int Id { get; set; }
    public string Naziv { get; set; } = "";
    public int Kolicina { get; set; }
    public decimal Cijena { get; set; }
    public int RadniNalogId { get; set; }
}
