/*
 * Declares the FairyView.Panels namespace that files import; it holds no types of its own.
 */
namespace FairyView.Panels;
