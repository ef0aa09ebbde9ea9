// Stand-in for the Velbero RP game server's launcher API, not the game server itself: it serves
// the four paths the launcher asks for from the data files beside it, on 127.0.0.1:22080, where
// src/launcher.json points. Edit status.json, news.json or config.json to change the answers.

var app = WebApplication.Create(args);
string Data(string name) => Path.Combine(AppContext.BaseDirectory, name);

app.MapGet("/status", () => Results.File(Data("status.json"), "application/json"));
app.MapGet("/news", () => Results.File(Data("news.json"), "application/json"));
app.MapGet("/launcher/config", () => Results.File(Data("config.json"), "application/json"));
app.MapGet("/launcher/bg.jpg", () => Results.File(Data("bg.jpg"), "image/jpeg"));

app.Run("http://127.0.0.1:22080");
