/*
 * Gives one entry cell inside a calendar day its colour, picked from the Calendar's Colors list by
 * the cell's Index.
 */
namespace ObdeTec.Models
{
    using ObdeTec.Controls;
    using WelretraCommon;
    using System;
    using Xamarin.Forms;

    public class CalendarCellModel: IModel
    {
        public CalendarCellModel(CalendarItemModel parent)
        {
            Parent = parent;
        }

        public CalendarItemModel Parent { get; set; }
        public int Index { get; set; }

        public Color Color 
        { 
            get
            {
                int index = Index;
                var colors = Parent.Parent.Parent.Colors;
                // Wraps the index into the list by repeated subtraction, so with 5 colours index 7
                // maps to 2.
                while (index >= colors.Length)
                    index -= colors.Length;
                return Color.FromHex(colors[index]);
            }
        }
    }
}
