/*
 * A client with contact fields and a vehicle list that is empty, not null, when the client is
 * created.
 */
using System.Collections.Generic;

namespace Jallezo.Wpf.Models;

public class Klijent
{
    public int Id { get; set; }
    public string ImePrezime { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string Email { get; set; } = "";
    public string Adresa { get; set; } = "";

    public List<Vozilo> Vozila { get; set; } = new();
}
