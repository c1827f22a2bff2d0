using Microsoft.Xna.Framework.GamerServices;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace SenseSettings
{
    internal class MessageBoxExtensions
    {
        /// <summary>
        /// Shows a system message box with a choice of buttons.
        /// </summary>
        /// <param name="title">The title of the message box</param>
        /// <param name="content">The content of the message box</param>
        /// <param name="buttons">The text of the available buttons. The first button is the primary action.</param>
        /// <param name="icon">Icon to show</param>
        public static Task<Int32?> ShowMessageBoxAsync(
            string title, 
            string content,
            string[] buttons,
            MessageBoxIcon icon)
        {
            // Wraps the Begin/End pair in a Task. The result is the index of the pressed button in
            // buttons, or null when the box is dismissed without a choice. Focus starts on index
            // 0, the first button.
            return Task<Int32?>.Factory.FromAsync(
                Guide.BeginShowMessageBox(
                    title,
                    content,
                    buttons,
                    0, // <-- default button to focus on load. The value depends on your list of buttons.
                    icon,
                    null, null),
                Guide.EndShowMessageBox);
        }
    }
}
