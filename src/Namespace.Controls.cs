/*
 * Declares the FairyView.Controls namespace that files import; it holds no types of its own.
 */
namespace FairyView.Controls;
