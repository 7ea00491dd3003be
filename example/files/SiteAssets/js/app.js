console.log("example package loaded");
