/*
 * A vehicle. KlijentId is nullable, so a vehicle can exist without an owner; DatabaseTests relies
 * on this when a client is deleted.
 */
namespace Jallezo.Wpf.Models;

public class Vozilo
{
    public int Id { get; set; }
    public string Marka { get; set; } = "";
    public string Model { get; set; } = "";
    public int Godiste { get; set; }
    public string Registracija { get; set; } = "";
    public string BrojSasije { get; set; } = "";
    public int Kilometraza { get; set; }

    public int? KlijentId { get; set; }
    public Klijent? Klijent { get; set; }
}
