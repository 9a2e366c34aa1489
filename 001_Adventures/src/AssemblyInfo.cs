// Lets the game tests reach the game's internal members.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Game.Tests")]
