// Stand-in for the item-catalog web service that QuavizaWebApi calls, which can't be had here. Its
// state is kept in memory, seeded at start from seed.json beside the program. Every v1 route but
// login needs a bearer token that login gave out. An image's bytes are served without one, at the
// absolute address that GET v1/items/{id}/images gives, as an image loader fetches them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using AlveNex.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace AlveNex.WebApi
{
    public record Account(string Password, User User);

    public record CategoryLink(int ItemId, int CategoryId);

    public record LoginRequest(string Username, string Password, string UniqueDeviceId);

    public record StoredImage(int Id, int ItemId, string Name, string ContentType, byte[] Data);

    public class Catalog
    {
        public List<Account> Accounts { get; set; }
        public List<string> ApprovedDevices { get; set; }
        public List<ItemLocation> ItemLocations { get; set; }
        public ItemCategory CategoryTree { get; set; }
        public List<Item> Items { get; set; }
        public List<CategoryLink> CategoryLinks { get; set; }
        public List<ItemCounting> ItemCountings { get; set; }
        public List<StoredImage> Images { get; } = new List<StoredImage>();
        public Dictionary<string, User> Tokens { get; } = new Dictionary<string, User>();

        public IEnumerable<Item> FindItems(string barcode)
        {
            return Items.Where(i => i.Sku == barcode || i.EAN == barcode);
        }

        public IEnumerable<ItemCategory> Categories(ItemCategory parent = null)
        {
            return (parent ?? CategoryTree).Children.SelectMany(c => Categories(c).Prepend(c));
        }
    }

    public static class CatalogService
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Starts the service inside the calling process on the given address, such as
        /// http://127.0.0.1:5080.
        /// </summary>
        public static WebApplication Start(string url)
        {
            var app = Build(new[] { "--urls", url, "--Logging:LogLevel:Default=Warning" });
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();
            var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));

            // One request at a time, so the in-memory state needs no other guard.
            var gate = new SemaphoreSlim(1);
            var root = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            {
                await gate.WaitAsync();
                try
                {
                    return await next(context);
                }
                finally
                {
                    gate.Release();
                }
            });
            var api = root.MapGroup("v1").AddEndpointFilter(async (context, next) =>
            {
                var header = context.HttpContext.Request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ") || !catalog.Tokens.TryGetValue(header.Substring(7), out var user))
                {
                    return Results.Unauthorized();
                }
                context.HttpContext.Items["User"] = user;
                return await next(context);
            });

            root.MapPost("v1/account/login", (LoginRequest login) =>
            {
                if (!catalog.ApprovedDevices.Contains(login.UniqueDeviceId))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }
                var account = catalog.Accounts.FirstOrDefault(a => a.User.Username == login.Username && a.Password == login.Password);
                if (account == null)
                {
                    return Results.Unauthorized();
                }
                var token = Guid.NewGuid().ToString("N");
                catalog.Tokens[token] = account.User;
                return Results.Json(token);
            });

            api.MapGet("account/confirm", (HttpContext http) => (User)http.Items["User"]);

            api.MapGet("itemlocations", () => catalog.ItemLocations);

            api.MapPost("itemcountings", (ItemCounting counting, HttpContext http) =>
            {
                var item = catalog.FindItems(counting.Barcode).FirstOrDefault();
                var location = catalog.ItemLocations.FirstOrDefault(l => l.Id == counting.LocationId);
                if (item == null || location == null)
                {
                    return Results.BadRequest();
                }
                counting.Id = catalog.ItemCountings.Max(c => (int?)c.Id) + 1 ?? 1;
                counting.ItemName = item.Name;
                counting.Sku = item.Sku;
                counting.EAN = item.EAN;
                counting.Date = DateTime.Now;
                counting.LocationDisplayText = location.DisplayText;
                counting.UserDisplayText = ((User)http.Items["User"]).Name;
                catalog.ItemCountings.Add(counting);
                return Results.Ok(counting);
            });

            api.MapGet("itemcountings", (string sku) => catalog.ItemCountings.Where(c => c.Sku == sku).ToList());

            api.MapPost("items/search", (ItemSearch search) => catalog.FindItems(search.Barcode).ToList());

            api.MapPost("items", (Item item) =>
            {
                if (catalog.Items.Any(i => i.Sku == item.Sku))
                {
                    return Results.BadRequest();
                }
                item.Id = catalog.Items.Max(i => (int?)i.Id) + 1 ?? 1;
                item.ChangeStockQuantity = null;
                catalog.Items.Add(item);
                return Results.Ok(item);
            });

            api.MapPut("items/{id}", (int id, Item change) =>
            {
                var item = catalog.Items.FirstOrDefault(i => i.Id == id);
                if (item == null)
                {
                    return Results.NotFound();
                }
                item.Sku = change.Sku;
                item.Name = change.Name;
                item.Description = change.Description;
                item.Price = change.Price;
                if (change.ChangeStockQuantity.HasValue)
                {
                    item.StockQuantity = (item.StockQuantity ?? 0) + change.ChangeStockQuantity;
                }
                return Results.Ok(item);
            });

            api.MapPost("items/{id}/images", async (int id, HttpRequest request) =>
            {
                var file = (await request.ReadFormAsync()).Files["image"];
                if (file == null)
                {
                    return Results.BadRequest();
                }
                var data = new MemoryStream();
                await file.CopyToAsync(data);
                var image = new StoredImage(catalog.Images.Count + 1, id, file.FileName, file.ContentType, data.ToArray());
                catalog.Images.Add(image);
                return Results.Ok();
            });

            api.MapGet("items/{id}/images", (int id, HttpRequest request) => catalog.Images
                .Where(i => i.ItemId == id)
                .Select(i => new ItemImage { Id = i.Id, Name = i.Name, Uri = $"{request.Scheme}://{request.Host}/images/{i.Id}" })
                .ToList());

            root.MapGet("images/{id}", (int id) => catalog.Images.FirstOrDefault(i => i.Id == id) is StoredImage image
                ? Results.Bytes(image.Data, image.ContentType)
                : Results.NotFound());

            api.MapGet("items/{id}/categories", (int id) => catalog.Categories()
                .Where(c => catalog.CategoryLinks.Contains(new CategoryLink(id, c.Id)))
                .ToList());

            api.MapPost("items/{id}/categories", (int id, ItemCategory category) =>
            {
                if (!catalog.Categories().Any(c => c.Id == category.Id))
                {
                    return Results.BadRequest();
                }
                var link = new CategoryLink(id, category.Id);
                if (!catalog.CategoryLinks.Contains(link))
                {
                    catalog.CategoryLinks.Add(link);
                }
                return Results.Ok();
            });

            api.MapDelete("items/{id}/categories/{categoryId}", (int id, int categoryId) =>
            {
                catalog.CategoryLinks.Remove(new CategoryLink(id, categoryId));
                return Results.Ok();
            });

            api.MapGet("itemcategories/tree", () => catalog.CategoryTree);

            return app;
        }
    }
}
