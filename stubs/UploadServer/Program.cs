// Stand-in for the fingerprint upload API, which can't be had here: POST /upload takes the multipart
// fields account_no and image, keeps the image under uploads/<account_no>/ and answers success and message.
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/upload", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    string? accountNo = form["account_no"];
    var image = form.Files["image"];
    if (string.IsNullOrEmpty(accountNo) || image == null)
        return Results.Json(new { success = false, message = "account_no and image are required" });

    var folder = Path.Combine("uploads", Path.GetFileName(accountNo));
    Directory.CreateDirectory(folder);
    using (var file = File.Create(Path.Combine(folder, Path.GetFileName(image.FileName))))
        await image.CopyToAsync(file);
    return Results.Json(new { success = true, message = $"Stored {image.FileName} for account {accountNo}" });
}).DisableAntiforgery();

app.Run();
