/*
 * Downloads the patch-notes JSON from a fixed address through one shared HttpClient with a
 * 10-second timeout, then deserializes it with case-insensitive property names. Network errors and
 * timeouts reach the caller. A JSON null throws, and a missing notes list becomes an empty one.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ScumDBTool.Models;

namespace ScumDBTool.Services;

public sealed class PatchNotesService
{
    private const string JsonUrl = "https://patchnotes.example/data/sdbt_patchnotes.json";

    // Static HttpClient, damit nicht jeder Aufruf einen neuen Client erstellt
    private static readonly HttpClient _http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public async Task<PatchNotesRoot> LoadAsync()
    {
        var json = await _http.GetStringAsync(JsonUrl);

        var root = JsonSerializer.Deserialize<PatchNotesRoot>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        if (root == null)
            throw new Exception("Patchnotes JSON konnte nicht gelesen werden.");

        root.notes ??= new();
        return root;
    }
}
