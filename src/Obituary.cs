using System;
using System.Collections.Generic;

namespace WindowFuneral {

// Obituary fields for the art layer.
public sealed class Obituary {
    public CardKind Kind = CardKind.Single;
    public Tier Tier = Tier.Normal;
    public bool Anonymous;

    public string Header = "";      // heading line
    public string Name = "";        // quoted for a single card, wrapped otherwise
    public string Sub = "";         // one line under the name
    public string Bio = "";         // body text, up to three lines
    public string Flavor = "";      // gold-ruled aside
    private string oneLine;

    public string OneLine {
        // Rebuilt on each read until set; setting null returns to the built form.
        get { return oneLine ?? (Name + ". " + Bio).Trim(); }   // name and bio unless set
        set { oneLine = value; }
    }

    public List<string> Notes = new List<string>();    // the footer
    public List<string> Items = new List<string>();    // summary lines
    /// <summary>
    /// Render clamps this to between 2 and 9 flowers.
    /// </summary>
    public int Count = 1;           // flower count for joint cards
    /// <summary>
    /// ShowCard raises this to at least one second.
    /// </summary>
    public double Hold = 7;         // seconds fully shown
}
}
