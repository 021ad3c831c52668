/*
 * A work order that links a client and a vehicle by Id, with optional navigation objects, and
 * holds lists of service and part lines. The status starts as Otvoren.
 */
using System;
using System.Collections.Generic;

namespace Jallezo.Wpf.Models;

public class RadniNalog
{
    public int Id { get; set; }

    public int KlijentId { get; set; }
    public Klijent? Klijent { get; set; }

    public int VoziloId { get; set; }
    public Vozilo? Vozilo { get; set; }

    public DateTime Datum { get; set; }
    public int Kilometraza { get; set; }
    public string Opis { get; set; } = "";
    public string Status { get; set; } = "Otvoren";

    public List<ServisStavka> Servisi { get; set; } = new();
    public List<DioStavka> Dijelovi { get; set; } = new();
}
