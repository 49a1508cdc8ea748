/*
 * Declares the FairyView.UI namespace that files import; it holds no types of its own.
 */
namespace FairyView.UI;
